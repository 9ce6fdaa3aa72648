/*
 * Checks ToolkitBatchScope's nesting: a scope stays active until the outermost Begin is disposed,
 * and disposing the same scope twice lowers the count only once.
 */
using Plant3DToolkit.Batch;
using Xunit;

namespace Program.Tests.Shared;

public class ToolkitBatchScopeTests
{
    [Fact]
    public void Nested_scopes_stay_active_until_the_outer_one_ends_and_a_second_dispose_counts_once()
    {
        Assert.False(ToolkitBatchScope.IsActive);
        var outer = ToolkitBatchScope.Begin();
        var inner = ToolkitBatchScope.Begin();
        inner.Dispose();
        inner.Dispose();
        Assert.True(ToolkitBatchScope.IsActive);
        outer.Dispose();
        Assert.False(ToolkitBatchScope.IsActive);
        // The using block below shows that the count still starts from zero after this extra
        // dispose.
        outer.Dispose();
        using (ToolkitBatchScope.Begin())
            Assert.True(ToolkitBatchScope.IsActive);
        Assert.False(ToolkitBatchScope.IsActive);
    }
}
