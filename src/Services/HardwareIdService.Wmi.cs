using System.Management;

namespace Cyrera.Mep.Services;

public static partial class HardwareIdService
{
    /// <summary>
    /// Adds the first non-blank value of one WMI property. Any failure, such as WMI being
    /// unavailable, adds nothing, so the caller falls back to its other sources.
    /// </summary>
    private static void AddWmiValue(List<string> values, string className, string propertyName)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {propertyName} FROM {className}");
            foreach (var item in searcher.Get())
            {
                using (item)
                {
                    var value = item[propertyName]?.ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        values.Add(value);
                        return;
                    }
                }
            }
        }
        catch
        {
        }
    }
}
