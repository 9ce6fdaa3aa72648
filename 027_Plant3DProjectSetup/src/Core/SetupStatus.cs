namespace Plant3DProjectSetup.Core;
/// <summary>
/// Outcome of one compared definition; DocumentedException is set only by ExceptionStore.Apply.
/// </summary>
public enum SetupDifferenceStatus { Equal, Different, OnlyInStandard, OnlyInProject, Unresolved, DocumentedException }
/// <summary>
/// Unknown is a NULL column, Empty an empty string and Set any other stored text.
/// </summary>
public enum SetupValueState { Unknown, Empty, Set }
