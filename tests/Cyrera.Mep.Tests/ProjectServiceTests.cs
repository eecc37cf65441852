/*
 * Tests of saving and loading project files, refusing unsupported ones, reading the company
 * profile from its JSON file and the hardware id format, each run against the empty %AppData% from
 * AppDataFolder.
 */
using Cyrera.Mep.Models;
using Cyrera.Mep.Services;
using Xunit;

namespace Cyrera.Mep.Tests;

public sealed class ProjectServiceTests : AppDataFolder
{
    [Fact]
    public async Task Save_then_load_gives_back_drawing_info_and_plan()
    {
        // The projects folder does not exist yet, so the save has to create it.
        var path = Path.Combine(Root, "projects", "house.cmep");
        var document = new ProjectDocument
        {
            ProjectName = "Будинок",
            Info = { Customer = "Іваненко", SheetCount = "3" },
            PlanFileName = "plan.png",
            PlanData = [1, 2, 3],
            Drawing =
            {
                Pipes = { new ProjectPipeState { EndX = 40, DN = 20, SystemKind = MepSystemKind.HeatingReturn } },
                Wires = { new ProjectWireState { EndY = 10, CableName = "L2" } },
                Texts = { new ProjectTextState { Text = "Котельня" } }
            }
        };

        var service = new ProjectService();
        await service.SaveAsync(path, document);
        var loaded = await service.LoadAsync(path);

        Assert.Equal(("Будинок", "Іваненко", "3"), (loaded.ProjectName, loaded.Info.Customer, loaded.Info.SheetCount));
        Assert.Equal(new byte[] { 1, 2, 3 }, loaded.PlanData);
        Assert.Equal((40.0, 20, MepSystemKind.HeatingReturn), (loaded.Drawing.Pipes[0].EndX, loaded.Drawing.Pipes[0].DN, loaded.Drawing.Pipes[0].SystemKind));
        Assert.Equal("L2", loaded.Drawing.Wires[0].CableName);
        Assert.Equal("Котельня", loaded.Drawing.Texts[0].Text);
        // No .tmp file is left beside the project once SaveAsync returns.
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Fact]
    public async Task Load_refuses_newer_versionless_and_missing_files()
    {
        var service = new ProjectService();
        var newer = Path.Combine(Root, "newer.cmep");
        var versionless = Path.Combine(Root, "zero.cmep");
        await File.WriteAllTextAsync(newer, "{\"FormatVersion\": 2}");
        await File.WriteAllTextAsync(versionless, "{\"FormatVersion\": 0}");

        // FormatVersion 2 is newer than the loader reads, and 0 counts as having no version; the
        // two raise different exceptions.
        await Assert.ThrowsAsync<NotSupportedException>(() => service.LoadAsync(newer));
        await Assert.ThrowsAsync<InvalidDataException>(() => service.LoadAsync(versionless));
        await Assert.ThrowsAsync<FileNotFoundException>(() => service.LoadAsync(Path.Combine(Root, "none.cmep")));
    }

    [Fact]
    public async Task Company_profile_is_empty_without_a_file_and_read_from_company_json()
    {
        var service = new CompanyProfileService();
        // With no company.json yet, LoadAsync gives a profile of blank strings.
        Assert.Equal("", (await service.LoadAsync()).CompanyName);

        Directory.CreateDirectory(Path.Combine(Root, "CYRERA MEP"));
        // Written where CompanyProfileService looks: the "CYRERA MEP" folder under the AppData
        // folder, which here is Root.
        await File.WriteAllTextAsync(Path.Combine(Root, "CYRERA MEP", "company.json"),
            "{\"CompanyName\": \"Бюро\", \"Phone\": \"+380\"}");

        var profile = await service.LoadAsync();
        Assert.Equal(("Бюро", "+380"), (profile.CompanyName, profile.Phone));
    }

    [Fact]
    public void Hardware_id_is_four_groups_of_eight_hex_digits_and_stable()
    {
        var id = HardwareIdService.GetHardwareId();

        // Four groups of eight uppercase hex digits joined by dashes; a second call on the same
        // machine must give the same id.
        Assert.Matches("^[0-9A-F]{8}-[0-9A-F]{8}-[0-9A-F]{8}-[0-9A-F]{8}$", id);
        Assert.Equal(id, HardwareIdService.GetHardwareId());
    }
}
