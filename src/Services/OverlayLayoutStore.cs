using System;
using System.IO;
using System.Text.Json;
using dorvonix.Models;

namespace dorvonix.Services;

/// <summary>
/// Persists the overlay designer layout (widget compositions, positions, scales) so it survives
/// application restarts, and guarantees a missing or damaged file never takes the application down with it.
/// </summary>
public static class OverlayLayoutStore
{
    public static string FilePath => AppPaths.OverlayLayoutFile;

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>The saved layout, or a fresh empty one if the file is absent or could not be read.</summary>
    public static OverlayLayout Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new OverlayLayout();
            var layout = JsonSerializer.Deserialize<OverlayLayout>(File.ReadAllText(FilePath), Options) ?? new OverlayLayout();
            // Migrations run in ascending order and each one bumps Version, so a file from any
            // older version passes through every later step. Version 1 had only Scale; it seeds
            // NameplateScale unless it is non-finite or not above zero, in which case 1 is used.
            if (layout.Version < 2)
            {
                layout.NameplateScale = double.IsFinite(layout.Scale) && layout.Scale > 0
                    ? layout.Scale
                    : 1;
                layout.Version = 2;
            }

            if (layout.Version < 3)
            {
                // Version 3 added cell-level composition; older layouts start with every catalog cell added.
                layout.AddedCells ??= [];
                // Only an empty list is filled, so an older file that already lists cells keeps
                // its own selection.
                if (layout.AddedCells.Count == 0)
                {
                    foreach (var definition in OverlayValueCatalog.All)
                        layout.AddedCells.Add(definition.Key);
                }

                layout.Version = 3;
            }

            if (layout.Version < 4)
            {
                layout.ValueTuning ??= [];
                layout.Version = 4;
            }

            if (layout.Version < 5)
            {
                // Auto scaling is switched on only where the stored scale is non-finite or
                // effectively 1. For example, 1.015 turns auto on, while 1.05 stays a manual
                // scale.
                layout.AutoScale = !double.IsFinite(layout.Scale) || Math.Abs(layout.Scale - 1.0) <= 0.02;
                layout.AutoNameplateScale = !double.IsFinite(layout.NameplateScale) ||
                                            Math.Abs(layout.NameplateScale - 1.0) <= 0.02;
                layout.Version = 5;
            }

            // Repeated outside the version 4 step because a current-version file can still hold a
            // null ValueTuning.
            layout.ValueTuning ??= [];
            return layout;
        }
        catch (Exception exception)
        {
            App.Log("OVERLAY-LAYOUT", exception);
            return new OverlayLayout();
        }
    }

    public static void Save(OverlayLayout layout)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Write atomically (temp file, then move over the real one) so a crash or power loss
            // mid-write can never leave a half-written layout for the next launch to trip over.
            var tempPath = FilePath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(layout, Options));
            File.Move(tempPath, FilePath, overwrite: true);
        }
        catch (Exception exception)
        {
            App.Log("OVERLAY-LAYOUT", exception);
        }
    }
}
