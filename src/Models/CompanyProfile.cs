namespace Cyrera.Mep.Models;

/// <summary>
/// The design office printed in PDF headers and title blocks; blank fields fall back to the PDF defaults.
/// </summary>
public sealed class CompanyProfile
{
    public string CompanyName { get; set; } = "";
    public string LogoPath { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Website { get; set; } = "";
    public string Address { get; set; } = "";
    public string DesignerName { get; set; } = "";
}
