/*
 * Tests of the ZDepthRange command, which chooses between the auto range and a fixed Near and Far
 * kept in the document's ZDepth strings, and whether near is white. Scripted runs use the dash
 * form. In the plain form each choice applies at once, but Escape restores the starting values.
 */
using Xunit;

namespace ZDepth.Tests;

public class RangeTests
{
    /// <summary>
    /// Null stands for the auto range, when TryGetFixedRange finds no fixed one.
    /// </summary>
    static (double Near, double Far)? FixedRange(TestModel model)
        => ZDepthSettings.TryGetFixedRange(model.Doc, out var near, out var far) ? (near, far) : null;

    [Fact]
    public void A_script_sets_a_fixed_range_and_near_black()
    {
        using var model = new TestModel();
        model.Open();
        model.Run("-ZDepthRange Range=Fixed Near=110 Far=220 NearIs=Black Enter");

        Assert.Equal((110.0, 220.0), FixedRange(model));
        Assert.False(ZDepthSettings.NearIsWhite);
        // ZDepth's message reports the new settings.
        Assert.Contains("(range fixed 110 to 220, near is black)", model.Run("ZDepth"));
    }

    [Fact]
    public void Escape_puts_back_the_range_and_near_colour_found_at_the_start()
    {
        using var model = new TestModel();
        model.File.Strings.SetString("ZDepth", "Near", "110");
        model.File.Strings.SetString("ZDepth", "Far", "220");
        model.Open();

        // Each choice is applied at once, and shown on the next prompt.
        Assert.Contains("Z Depth range auto, near is black.", model.Run("ZDepthRange Range=Auto NearIs=Black Escape"));
        // The fixed range read from the file when it was opened comes back.
        Assert.Equal((110.0, 220.0), FixedRange(model));
        Assert.True(ZDepthSettings.NearIsWhite);
    }

    [Fact]
    public void A_far_not_beyond_near_becomes_near_plus_one()
    {
        using var model = new TestModel();
        model.Open();

        // The message is printed and Far is replaced: 40 is not above 50, so Far becomes 51.
        Assert.Contains("Far must be greater than Near.", model.Run("-ZDepthRange Range=Fixed Near=50 Far=40 Enter"));
        Assert.Equal((50.0, 51.0), FixedRange(model));
    }

    [Fact]
    public void FromView_fixes_the_visible_depth_or_says_that_nothing_is_visible()
    {
        using (var model = new TestModel())
        {
            model.Open();
            model.Run("-ZDepthRange FromView Enter");
            // FromView fixes the range to the depths visible in the active view.
            var (near, far) = FixedRange(model).Value;
            // Only the boxes' fronts are visible, not the far box's back at 240.
            Assert.InRange(near, 99.99, 100.01);
            Assert.InRange(far, 199.99, 200.01);
        }
        using (var empty = new TestModel(boxes: false))
        {
            empty.Open();
            // With no boxes nothing is visible, so the range stays auto.
            Assert.Contains("No surfaces visible in the active view.", empty.Run("-ZDepthRange FromView Enter"));
            Assert.Null(FixedRange(empty));
            // A FromView that finds nothing leaves the typed fixed range in place, and the valid
            // pair 110 to 220 raises no Far error.
            Assert.DoesNotContain("Far must be greater than Near.", empty.Run("-ZDepthRange Range=Fixed Near=110 Far=220 FromView Enter"));
            Assert.Equal((110.0, 220.0), FixedRange(empty));
        }
    }
}
