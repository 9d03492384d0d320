// Stand-in for nopCommerce (Nop.Data.Migrations): written from the plugin's calls, not nopCommerce's code.
using System.Globalization;
using FluentMigrator;

namespace Nop.Data.Migrations;

/// <summary>
/// A migration whose version is its date, "yyyy/MM/dd HH:mm:ss:fffffff", read as the number yyyyMMddHHmmss
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class NopMigrationAttribute : MigrationAttribute
{
    public NopMigrationAttribute(string dateTime, string description)
        : base(GetVersion(dateTime), description)
    {
    }

    private static long GetVersion(string dateTime) =>
        long.Parse(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
}
