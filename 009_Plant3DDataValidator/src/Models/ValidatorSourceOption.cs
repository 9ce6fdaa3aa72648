namespace Plant3DDataValidator.Models
{
    public sealed class ValidatorSourceOption
    {
        public string Name { get; set; } = "";
        public ValidatorSourceKind Kind { get; set; }
        public object? Definition { get; set; }
        /// <summary>
        /// Only Plant project sources (P&amp;ID, Piping) accept written values; external ones are read-only.
        /// </summary>
        public bool IsWritable => Kind is ValidatorSourceKind.PnId or ValidatorSourceKind.Piping;
        public override string ToString() => Name;
    }
}
