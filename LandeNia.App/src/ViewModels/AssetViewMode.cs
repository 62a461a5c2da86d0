/*
 * Choices for the asset display layout, the kind of active filter, sidebar sections, and fixed
 * buckets for modified date, file size and pixel dimensions.
 */
namespace LandeNia.App.ViewModels;

public enum AssetViewMode
{
    Grid,
    Compact,
    List
}

public enum FilterKind
{
    Search,
    Sidebar,
    Modified,
    Size,
    Dimensions,
    Category
}

public enum SidebarFilterKind
{
    AllFiles,
    Favorites,
    Duplicates,
    Missing,
    Format,
    Tag,
    Collection,
    Categories,
    Recent
}

public enum ModifiedFilter
{
    /// <summary>
    /// Any has the value zero, so a default-initialized field applies no date filter; the size and
    /// dimension enums follow the same rule.
    /// </summary>
    Any,
    Today,
    Last7Days,
    Last30Days,
    ThisYear
}

public enum SizeFilter
{
    Any,
    Under1Mb,
    From1To10Mb,
    Over10Mb
}

public enum DimensionFilter
{
    Any,
    UpTo1000px,
    From1000To2500px,
    Over2500px
}
