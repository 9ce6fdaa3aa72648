namespace Plant3DDataValidator.Models
{
    /// <summary>
    /// Where a validator source reads from: a Plant project part (P&amp;ID or 3D Piping) or a Data
    /// Bridge external data source.
    /// </summary>
    public enum ValidatorSourceKind
    {
        PnId,
        Piping,
        External
    }

    /// <summary>
    /// Result status of one comparison; the enum name is the status text shown and filtered on.
    /// </summary>
    public enum ValidationIssueKind
    {
        Match,
        ValueMismatch,
        MissingInA,
        MissingInB,
        MissingInC,
        DuplicateKeyInA,
        DuplicateKeyInB,
        DuplicateKeyInC,
        EmptyKey,
        Written,
        WriteFailed
    }

    /// <summary>
    /// Whether a compared value agrees with at least one other side; None when the side has no
    /// mapped field.
    /// </summary>
    public enum ValueAgreementState
    {
        None,
        Agree,
        Disagree
    }

    /// <summary>
    /// Which side takes the other's value when a value mismatch is accepted.
    /// </summary>
    public enum AcceptDirection
    {
        ApplyToA,
        ApplyToB
    }
}
