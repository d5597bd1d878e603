/*
 * Holds the app's colour themes and applies one by replacing shared brush resources and the window
 * icon in the application resources, optionally saving the choice per user. Every theme uses the
 * key set of the Gold dictionary. Midnight has no table: its colour is read from the key name
 * itself. EnsureLoaded reads the saved name once and then calls Apply, and Apply sets the loaded
 * flag, so an earlier explicit Apply also counts as loaded.
 */
namespace ClassicDefrag.App;

using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

public enum AppTheme
{
    Midnight,
    Gold,
    Silver,
    LightBlue,
}

public static class ThemeManager
{
    /// <summary>
    /// Per-user text file that holds only the lower-case theme name.
    /// </summary>
    static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ClassicDefrag", "theme.txt");

    /// <summary>
    /// Its keys are the full list of palette names Apply replaces for every theme, so Silver and
    /// LightBlue must contain each of them or the indexer throws.
    /// </summary>
    static readonly Dictionary<string, string> Gold = new()
    {
        ["Palette0B1623"] = "#0D0D0C",
        ["Palette082D2B"] = "#211704",
        ["Palette0A1420"] = "#080808",
        ["Palette101E2D"] = "#151412",
        ["Palette142A30"] = "#282216",
        ["Palette163D42"] = "#3B2E12",
        ["Palette182A3C"] = "#1E1D19",
        ["Palette182C3F"] = "#211D15",
        ["Palette1B2E40"] = "#3C311D",
        ["Palette8197AD"] = "#B6A587",
        ["Palette1C3044"] = "#252117",
        ["Palette223348"] = "#483C25",
        ["Palette233447"] = "#383124",
        ["Palette25364A"] = "#413723",
        ["Palette304356"] = "#514329",
        ["Palette25475A"] = "#514020",
        ["Palette28514F"] = "#786036",
        ["Palette52D9C1"] = "#EDC768",
        ["Palette52E3C7"] = "#E9BF59",
        ["Palette8AF5DE"] = "#FFE19A",
        ["Palette305D63"] = "#6E5425",
        ["Palette8EE8D6"] = "#F5D888",
        ["Palette334B61"] = "#655331", ["Palette3A5268"] = "#685632",
        ["Palette425A73"] = "#736C59",
        ["Palette49657D"] = "#8C7449",
        ["Palette9EB1C3"] = "#BCAF96",
        ["Palette315269"] = "#4A3A20", ["PaletteA3BCCD"] = "#D6C399",
        ["Palette60788F"] = "#A08C69",
        ["Palette71899F"] = "#AC9978",
        ["Palette718BA3"] = "#A38C60",
        ["Palette4E6880"] = "#8D7444",
        ["Palette344B60"] = "#534C3B", ["Palette7D98AF"] = "#B5A27B",
        ["PaletteE2EEF8"] = "#FAF0D8",
        ["PaletteFFCF68"] = "#FFDE8B",
        ["Palette8FA5BA"] = "#C5B394",
        ["Palette95AABD"] = "#BCAF96",
        ["Palette9CB1C5"] = "#C9BDA6",
        ["PaletteD5E2EE"] = "#EEE6D4",
        ["PaletteE6EFF7"] = "#F4ECDD",
        ["Palette88A6BF"] = "#C9AA69",
        ["PaletteC6D7E6"] = "#DFD0B3",
        ["PaletteF2F7FC"] = "#FFF7E7",
        ["PaletteE3FDF8"] = "#FFF2CA",
    };

    /// <summary>
    /// Replacement colours for the Silver theme, keyed by the same resource names as Gold.
    /// </summary>
    static readonly Dictionary<string, string> Silver = new()
    {
        ["Palette082D2B"] = "#FFFFFF",
        ["Palette0A1420"] = "#BCC1C8",
        ["Palette0B1623"] = "#E1E4E8",
        ["Palette101E2D"] = "#D6D9DE",
        ["Palette142A30"] = "#C5CBD2",
        ["Palette163D42"] = "#B6BEC8",
        ["Palette182A3C"] = "#C0C6CE",
        ["Palette182C3F"] = "#D3D8DF",
        ["Palette1B2E40"] = "#A9B2BF",
        ["Palette1C3044"] = "#C2C9D2",
        ["Palette223348"] = "#969FAB",
        ["Palette233447"] = "#B1BAC6",
        ["Palette25364A"] = "#929DAA",
        ["Palette25475A"] = "#ACBCCD",
        ["Palette28514F"] = "#8798AC",
        ["Palette304356"] = "#929EAD",
        ["Palette305D63"] = "#697F96",
        ["Palette315269"] = "#B5C3D3",
        ["Palette334B61"] = "#778A9F",
        ["Palette344B60"] = "#8793A3",
        ["Palette3A5268"] = "#75899F",
        ["Palette425A73"] = "#657284",
        ["Palette49657D"] = "#60778F",
        ["Palette4E6880"] = "#62758C",
        ["Palette52D9C1"] = "#414F61",
        ["Palette52E3C7"] = "#414F61",
        ["Palette60788F"] = "#485868",
        ["Palette71899F"] = "#405164",
        ["Palette718BA3"] = "#425367",
        ["Palette7D98AF"] = "#3B4E63", ["Palette8197AD"] = "#405165",
        ["Palette88A6BF"] = "#314A64",
        ["Palette8AF5DE"] = "#273B51", ["Palette8EE8D6"] = "#30485F",
        ["Palette8FA5BA"] = "#384B60",
        ["Palette95AABD"] = "#3D4F64",
        ["Palette9CB1C5"] = "#304459",
        ["Palette9EB1C3"] = "#394D62", ["PaletteA3BCCD"] = "#2C455E",
        ["PaletteC6D7E6"] = "#293D52",
        ["PaletteD5E2EE"] = "#203448",
        ["PaletteE2EEF8"] = "#1D3145",
        ["PaletteE3FDF8"] = "#14273B",
        ["PaletteE6EFF7"] = "#24374B",
        ["PaletteF2F7FC"] = "#172A3E",
        ["PaletteFFCF68"] = "#445A73"
    };

    /// <summary>
    /// Replacement colours for the Light Blue theme, keyed by the same resource names as Gold.
    /// </summary>
    static readonly Dictionary<string, string> LightBlue = new()
    {
        ["Palette082D2B"] = "#FFFFFF",
        ["Palette0A1420"] = "#9FC4E5",
        ["Palette0B1623"] = "#D9EAF7",
        ["Palette101E2D"] = "#C5DEF2",
        ["Palette142A30"] = "#B2D2ED",
        ["Palette163D42"] = "#91BCE0",
        ["Palette182A3C"] = "#B5D1E7",
        ["Palette182C3F"] = "#C2DDF2",
        ["Palette1B2E40"] = "#8BB6D8",
        ["Palette1C3044"] = "#ADD0EC",
        ["Palette223348"] = "#79A6CB",
        ["Palette233447"] = "#A0C1DD",
        ["Palette25364A"] = "#6798BF",
        ["Palette25475A"] = "#91BFE3",
        ["Palette28514F"] = "#669BC5",
        ["Palette304356"] = "#76A4C8",
        ["Palette305D63"] = "#3F769F",
        ["Palette315269"] = "#A3CCEA",
        ["Palette334B61"] = "#5788B0",
        ["Palette344B60"] = "#719ABA",
        ["Palette3A5268"] = "#5788AF",
        ["Palette425A73"] = "#567F9F",
        ["Palette49657D"] = "#376D97",
        ["Palette4E6880"] = "#477FA9",
        ["Palette52D9C1"] = "#0B5794",
        ["Palette52E3C7"] = "#0B5794",
        ["Palette60788F"] = "#355A78",
        ["Palette71899F"] = "#2B5270",
        ["Palette718BA3"] = "#2D5777",
        ["Palette7D98AF"] = "#255574", ["Palette8197AD"] = "#2E5674",
        ["Palette88A6BF"] = "#174D78",
        ["Palette8AF5DE"] = "#083D68", ["Palette8EE8D6"] = "#104B7A",
        ["Palette8FA5BA"] = "#2A526F",
        ["Palette95AABD"] = "#2E5472",
        ["Palette9CB1C5"] = "#244E6E",
        ["Palette9EB1C3"] = "#28526F", ["PaletteA3BCCD"] = "#194D73",
        ["PaletteC6D7E6"] = "#1B4264",
        ["PaletteD5E2EE"] = "#123959",
        ["PaletteE2EEF8"] = "#133654",
        ["PaletteE3FDF8"] = "#093451",
        ["PaletteE6EFF7"] = "#173E5E",
        ["PaletteF2F7FC"] = "#0D304C",
        ["PaletteFFCF68"] = "#326D9E"
    };

    /// <summary>
    /// Role names the windows look up, each shown in one palette colour. A resource cannot follow a
    /// replaced one by itself, so Apply points every role at its palette's new brush, and
    /// GlowColor at that brush's colour.
    /// </summary>
    static readonly Dictionary<string, string> Roles = new()
    {
        ["AccentBrush"] = "Palette52D9C1",
        ["SubtleTextBrush"] = "Palette71899F",
        ["MediumTextBrush"] = "Palette9EB1C3",
        ["SecondaryTextBrush"] = "PaletteC6D7E6",
        ["PrimaryActionForegroundBrush"] = "Palette0B1623",
        ["PrimaryActionDisabledForegroundBrush"] = "Palette334B61",
        ["CardBorderBrush"] = "Palette223348",
        ["CardBackgroundBrush"] = "Palette101E2D",
        ["WindowBorderBrush"] = "Palette304356",
        ["ControlBackgroundBrush"] = "Palette182A3C",
        ["MapUnknownBrush"] = "Palette425A73",
        ["MapChangedFillBrush"] = "PaletteFFCF68",
        ["MapChangedBorderBrush"] = "PaletteFFCF68",
    };

    public static AppTheme Current { get; private set; } = AppTheme.Midnight;
    public static bool IsGold => Current == AppTheme.Gold;
    /// <summary>
    /// Display name of the theme applied last.
    /// </summary>
    public static string DisplayName => Name(Current);

    /// <summary>
    /// Any value not listed, Midnight included, falls to "Midnight Blue".
    /// </summary>
    public static string Name(AppTheme theme) => theme switch
    {
        AppTheme.Gold => "Gold & Black",
        AppTheme.Silver => "Silver",
        AppTheme.LightBlue => "Light Blue",
        _ => "Midnight Blue",
    };

    /// <summary>
    /// Set by Apply, so EnsureLoaded does nothing once any theme has been applied.
    /// </summary>
    static bool loaded;

    public static void EnsureLoaded()
    {
        if (loaded) return;
        var theme = AppTheme.Midnight;
        try
        {
            // Enum.TryParse ignores case, so the lower-case saved name parses; the IsDefined check
            // turns numeric text such as "7" into Midnight.
            if (File.Exists(SettingsPath) && Enum.TryParse(File.ReadAllText(SettingsPath).Trim(), true, out theme) && Enum.IsDefined(theme)) { }
            else theme = AppTheme.Midnight;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        Apply(theme);
    }

    /// <summary>
    /// The flag form chooses only between Gold and Midnight.
    /// </summary>
    public static void Apply(bool gold, bool save = false) => Apply(gold ? AppTheme.Gold : AppTheme.Midnight, save);

    public static void Apply(AppTheme theme, bool save = false)
    {
        if (!Enum.IsDefined(theme)) throw new ArgumentOutOfRangeException(nameof(theme));
        // A null palette means Midnight, whose colours come from the key names.
        var palette = theme == AppTheme.Gold ? Gold : theme == AppTheme.Silver ? Silver : theme == AppTheme.LightBlue ? LightBlue : null;
        // Keys come from Gold for every theme, so all themes set the same resource names.
        foreach (var name in Gold.Keys)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                palette == null ? "#" + name[7..] : palette[name]));
            // Frozen brushes are read-only and can be shared by every window that uses the
            // resource.
            brush.Freeze();
            Application.Current.Resources[name] = brush;
        }
        foreach (var (role, name) in Roles)
            Application.Current.Resources[role] = Application.Current.Resources[name];
        Application.Current.Resources["GlowColor"] = ((SolidColorBrush)Application.Current.Resources["Palette8AF5DE"]).Color;
        // The icon file name is built from the enum name, so each theme needs an asset named
        // ClassicDefrag plus that name, such as ClassicDefragGold.ico.
        var icon = BitmapFrame.Create(new Uri("pack://application:,,,/ClassicDefrag;component/Assets/ClassicDefrag" + theme + ".ico"));
        icon.Freeze();
        Application.Current.Resources["AppIcon"] = icon;
        // State is updated only after the brushes and the icon have been replaced.
        Current = theme; loaded = true;
        // Saved in lower case; EnsureLoaded parses it without regard to case.
        if (save) { Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!); File.WriteAllText(SettingsPath, theme.ToString().ToLowerInvariant()); }
    }
}
