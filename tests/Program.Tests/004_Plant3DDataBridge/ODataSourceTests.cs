/*
 * Tests the OData data source against a separate server process that serves five Lines rows from a
 * JSON file written here. A refresh pages through the filtered rows into a local snapshot, which
 * later instances and the sync engine then read. Bad definitions, refused filters and next links
 * to another host each stop the work with an exception. The server records every query it
 * receives, so the paging can be checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Plant3DDataBridge.Config;
using Plant3DDataBridge.DataAccess;
using Plant3DDataBridge.Sync;
using Xunit;

namespace Program.Tests.DataBridge;

/// <summary>The OData source against the OData stand-in server (stubs/OData), started here.</summary>
public class ODataSourceTests : IDisposable
{
    private readonly BridgeProject _project = new();
    /// <summary>
    /// Started in the constructor once the data file exists, and stopped in Dispose before the
    /// project folder is removed.
    /// </summary>
    private readonly ODataStandInProcess _server;

    public ODataSourceTests()
    {
        var data = Path.Combine(_project.Folder, "odata.json");
        // Four of the five rows are in area A1 (P-1, P-2, P-4 and P-5); P-4 has a null Size and
        // P-2 the fractional Size 80.5.
        File.WriteAllText(data, @"{ ""Lines"": [
            { ""Tag"": ""P-1"", ""Area"": ""A1"", ""Service"": ""Cooling water"", ""Spec"": ""CS150"", ""Size"": 150 },
            { ""Tag"": ""P-2"", ""Area"": ""A1"", ""Service"": ""Steam"", ""Spec"": ""SS300"", ""Size"": 80.5 },
            { ""Tag"": ""P-3"", ""Area"": ""A2"", ""Service"": ""Fuel gas"", ""Spec"": ""CS300"", ""Size"": 50 },
            { ""Tag"": ""P-4"", ""Area"": ""A1"", ""Service"": ""Nitrogen"", ""Spec"": ""CS150"", ""Size"": null },
            { ""Tag"": ""P-5"", ""Area"": ""A1"", ""Service"": ""Air"", ""Spec"": ""CS150"", ""Size"": 25 } ] }");
        _server = new ODataStandInProcess(data);
    }

    public void Dispose()
    {
        _server.Dispose();
        _project.Dispose();
    }

    /// <summary>
    /// The default filter keeps the four A1 rows, and a page size of 2 splits them over two pages.
    /// </summary>
    private DataSourceDef Source(string filter = "Area eq 'A1'") => new()
    {
        Name = "OData lines",
        DataSourceType = DataSourceType.OData,
        ConnectionString = _server.ServiceRoot,
        EntitySet = "Lines",
        ODataSelect = "Tag,Service,Spec,Size",
        ODataFilter = filter,
        ODataPageSize = 2,
    };

    [Fact]
    public async Task A_refresh_pages_through_the_filtered_rows_and_the_sync_reads_the_local_snapshot()
    {
        var doc = _project.Drawing("Area1.dwg", "P-1", "P-2", "P-3");
        var source = Source();
        using (var odata = new ODataDataSource(source))
        {
            // Before a refresh there is no local data to read.
            Assert.Contains("Refresh local data", Assert.Throws<InvalidOperationException>(() => odata.GetColumns()).Message);
            // RefreshAsync fills the local snapshot and reports how many rows it stored.
            var status = await odata.RefreshAsync();
            Assert.Equal(4, status.RowCount);
        }
        // Four rows at two a page: the first page and one next link.
        System.Threading.SpinWait.SpinUntil(() => _server.Queries.Count >= 2, 5000);
        var queries = _server.Queries;
        Assert.Equal(2, queries.Count);
        // The second request follows the next link, which carries skiptoken=2 after the first two
        // rows.
        Assert.Contains("$skiptoken=2", queries[1]);
        // The first request carries the $filter in URL-encoded form.
        Assert.Contains("Area%20eq%20%27A1%27", queries[0]);

        // A new instance reads the snapshot left by the earlier refresh.
        using (var odata = new ODataDataSource(source))
        {
            // Only the $select columns are present, and sorting them makes the check independent
            // of their order in the snapshot.
            Assert.Equal(new[] { "Service", "Size", "Spec", "Tag" }, odata.GetColumns().OrderBy(c => c));
            Assert.Equal(new[] { "P-1", "P-2", "P-4", "P-5" }, odata.GetRows().Select(r => (string)r["Tag"]!));
            // FormatExternalValue renders the fractional size as 80.5.
            Assert.Equal("80.5", SyncEngine.FormatExternalValue(odata.FindRow("Tag", "P-2")!["Size"]));
        }

        var configuration = BridgeProject.TagConfiguration(source.Name);
        // The final false runs the sync for real, whereas the preview run in SyncTests passes
        // true.
        var result = SyncEngine.Run(doc, new BridgeConfig { DataSources = { source }, Configurations = { configuration } }, false);

        Assert.Empty(result.Errors);
        Assert.Equal("Steam", _project.Value("P-2", "Service"));
        // P-3 is in area A2, outside the source's $filter.
        Assert.Equal("old", _project.Value("P-3", "Service"));
        Assert.Equal(1, result.NoMatchInExternal);
    }

    [Fact]
    public async Task A_filter_the_service_refuses_fails_the_refresh_and_keeps_no_snapshot()
    {
        _project.Drawing("Area1.dwg", "P-1");
        // The server answers this filter with HTTP 400, so the refresh throws.
        using var odata = new ODataDataSource(Source("Area ne 'A1'"));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => odata.RefreshAsync());

        Assert.Contains("HTTP 400", error.Message);
        // The failed refresh is kept and reported by GetCacheProblem.
        Assert.Contains("last refresh failed", odata.GetCacheProblem());
    }

    [Fact]
    public void Definitions_with_a_bad_address_entity_set_or_page_size_are_refused()
    {
        var source = Source();
        source.ConnectionString = "http://example.com/odata";
        Assert.Contains("https://", Assert.Throws<InvalidOperationException>(() => ODataDataSource.ValidateDefinition(source)).Message);
        source = Source();
        // Query characters in the entity set are refused.
        source.EntitySet = "Lines?$top=1";
        Assert.Throws<InvalidOperationException>(() => ODataDataSource.ValidateDefinition(source));
        source = Source();
        source.ODataPageSize = 0;
        Assert.Contains("page size", Assert.Throws<InvalidOperationException>(() => ODataDataSource.ValidateDefinition(source)).Message);
    }

    [Fact]
    public async Task A_next_link_to_another_server_stops_the_refresh()
    {
        using var client = new HttpClient();
        // The per-request callback returns a completed task at once, so pages are read with no
        // extra step.
        var transport = new ODataTransport(Source(), client, (request, refresh, token) => Task.CompletedTask, false);

        // A null next link asks for the first page.
        var first = await transport.ReadPageAsync(null, default);

        Assert.Equal(2, first.Rows.Count);
        Assert.NotNull(first.NextLink);
        // A next link pointing at a different host makes the read fail with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => transport.ReadPageAsync("http://127.0.0.2:1/odata/Lines?$skiptoken=2", default));
    }
}
