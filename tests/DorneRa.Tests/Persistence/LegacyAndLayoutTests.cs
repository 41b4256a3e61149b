/*
 * Checks that JsonWorkspaceLayoutStore upgrades an older layout file in place and keeps the
 * original beside it, while leaving a newer schema untouched. Each test instance works in its own
 * temporary directory, which Dispose removes with all its contents.
 */
using DorneRa.Domain;
using DorneRa.Persistence;

namespace DorneRa.Tests.Persistence;

public sealed class LegacyAndLayoutTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("dornera-legacy-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>A legacy Contracts export: one selected and one available contract.</summary>
    internal const string ContractsXml = """
        <?xml version="1.0" encoding="utf-8"?>
        <ArrayOfContractsDB>
          <ContractsDB><stock>Apple</stock><symbol>AAPL</symbol><type>STK</type><tws_id>265598</tws_id><expiry></expiry><multiplier></multiplier><exchange>SMART</exchange><currency>USD</currency><category>Tech</category><industry>Hardware</industry><activity>Devices</activity><subactivity>Phones</subactivity><tick>0.01</tick><selected>true</selected></ContractsDB>
          <ContractsDB><stock>Total</stock><symbol>TTE</symbol><type>STK</type><tws_id>29612193</tws_id><expiry></expiry><multiplier></multiplier><exchange>SBF</exchange><currency>EUR</currency><category>Energy</category><industry>Oil</industry><activity>Integrated</activity><subactivity>Majors</subactivity><tick>0.005</tick><selected>false</selected></ContractsDB>
        </ArrayOfContractsDB>
        """;

    [Fact]
    public async Task An_older_layout_is_upgraded_with_a_backup_and_a_newer_one_is_left_alone()
    {
        // Schema 3 is below the current version, so loading rewrites the file at schema 5 and
        // saves the original text as layout.json.schema3.bak.
        var path = Path.Combine(_root, "layout.json");
        const string old = """{ "schemaVersion": 3, "workspaceName": "Old desk" }""";
        await File.WriteAllTextAsync(path, old);
        var layout = await new JsonWorkspaceLayoutStore(path).LoadAsync();
        Assert.Equal((WorkspaceLayoutDocument.CurrentSchemaVersion, "Old desk"), (layout.SchemaVersion, layout.WorkspaceName));
        Assert.Equal(old, await File.ReadAllTextAsync(path + ".schema3.bak"));
        Assert.Contains("\"schemaVersion\": 5", await File.ReadAllTextAsync(path));

        // Schema 6 is beyond the current one, so the store returns a default layout and must not
        // rewrite the file.
        const string newer = """{ "schemaVersion": 6, "workspaceName": "Future desk" }""";
        await File.WriteAllTextAsync(path, newer);
        Assert.Equal(new WorkspaceLayoutDocument().WorkspaceName, (await new JsonWorkspaceLayoutStore(path).LoadAsync()).WorkspaceName);
        Assert.Equal(newer, await File.ReadAllTextAsync(path));
    }
}
