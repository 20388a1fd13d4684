namespace dorvonix.Controls;

/// <summary>How a HUD participates in relative composite selection.</summary>
public enum HudSelectionRole
{
    /// <summary>Orchestrated and selected independently.</summary>
    Standalone,

    /// <summary>Owns one or more relative children and the parent's own bounds.</summary>
    ParentContainer,

    /// <summary>Owned by a parent container and moves with it.</summary>
    AttachedChild,

    /// <summary>A parent-scoped panel that can move independently.</summary>
    DetachedChild
}
