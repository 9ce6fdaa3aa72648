namespace Plant3DRevisionManager.Core;
/// <summary>Project config override: a user config, when present, wins; otherwise the admin config is used.</summary>
public static class RevisionConfigMerger
{
    /// <summary>
    /// No field-by-field merge: a non-null user config replaces the admin config entirely. The
    /// result is a deep copy, so editing it leaves both inputs untouched.
    /// </summary>
    public static RevisionProjectConfig MergeAdminWithUser(RevisionProjectConfig admin, RevisionProjectConfig user)
        => (user ?? admin).Clone();
}
