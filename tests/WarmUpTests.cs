/*
 * Runs the crafting warm-up once and checks its single mark, single top-up order, built view and
 * first step clicking the plank recipe.
 */
using CraftingHub.Core;
using Xunit;

namespace CraftingHub.Tests;

public class WarmUpTests
{
    [Fact]
    public void WarmUpMarksTheCrateTopsItUpBuildsTheViewAndClicksPlanksFirst()
    {
        var result = CraftWarmUp.Run();

        Assert.Equal(1, result.Marks);
        Assert.Equal(1, result.TopUpOrders);
        Assert.True(result.HasView);
        Assert.Equal(new RunnerCommand.ClickRecipe("plank"), result.FirstRunStep);
    }
}
