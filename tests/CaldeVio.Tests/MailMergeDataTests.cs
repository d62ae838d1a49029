/*
 * Writes CSV text into a new temporary folder and reads it back. Fields are looked up by header
 * name in any case, a comma inside quotes and doubled quotes survive, and the blank line gives no
 * row. A short row is reported by its line number, and headers that differ only by case are
 * refused.
 */
using System.IO;
using Xunit;

namespace CaldeVio.Tests;

public class MailMergeDataTests
{
    private static string Csv(string text)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("caldevio-csv-").FullName, "guests.csv");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void RowsAreReadByColumnNameWithQuotedFields()
    {
        var rows = CsvData.Read(Csv("Name,City\r\n\"Ada, Countess\",London\r\n\r\nGrace,\"New \"\"York\"\"\"\r\n"));
        Assert.Equal(2, rows.Count);
        Assert.Equal("Ada, Countess", rows[0]["name"]);
        Assert.Equal("New \"York\"", rows[1]["CITY"]);
    }

    [Fact]
    public void MissingColumnAndBadHeaderAreReported()
    {
        var missing = Assert.Throws<InvalidDataException>(() => CsvData.Read(Csv("Name,City\nAda,London\nGrace\n")));
        Assert.Contains("Line 3", missing.Message);
        Assert.Throws<InvalidDataException>(() => CsvData.Read(Csv("Name,name\nAda,Ada\n")));
    }
}
