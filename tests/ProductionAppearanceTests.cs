using Choice = ObdaVik.Launcher.ProductionAppearance.Choice;

namespace ObdaVik.Launcher.Tests;

public sealed class ProductionAppearanceTests
{
    private const string Active = "system/Chargrp.dat";

    [Fact]
    public void ApplySelected_writes_the_saved_preset_and_puts_the_baseline_back()
    {
        using var root = TempRoot.StandInClient();
        var baseline = File.ReadAllBytes(root[Active]);

        ProductionAppearance.Save(root.Path, new Choice("pilot"));
        ProductionAppearance.ApplySelected(root.Path);

        Assert.Equal(File.ReadAllBytes(root["appearance/pilot.dat"]), File.ReadAllBytes(root[Active]));
        Assert.Equal(baseline, File.ReadAllBytes(root[Active + ".before-production-appearance-v1"]));
        ProductionAppearance.Save(root.Path, new Choice("original"));
        ProductionAppearance.ApplySelected(root.Path);
        Assert.Equal(baseline, File.ReadAllBytes(root[Active]));
    }

    [Fact]
    public void Unknown_content_and_invalid_choices_are_refused()
    {
        using var root = TempRoot.StandInClient();
        // Content that ApplySelected does not know must be left untouched.
        root.Write(Active, [1, 2, 3]);

        Assert.Throws<IOException>(() => ProductionAppearance.ApplySelected(root.Path));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(root[Active]));
        // Hair 0 is refused, while Hair 2 with the same Color is saved.
        Assert.Throws<IOException>(() => ProductionAppearance.Save(root.Path, new Choice(Hair: 0, Color: 102)));
        ProductionAppearance.Save(root.Path, new Choice(Hair: 2, Color: 102));
    }
}
