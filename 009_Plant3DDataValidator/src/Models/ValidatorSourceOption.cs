namespace Plant3DDataValidator.Models
{
    public sealed class ValidatorSourceOption
    {
        public string Name { get; set; } = "";
        public ValidatorSourceKind Kind { get; set; }
        public object? Definition { get; set; }
        /// <summary>
        /// Only database and project sources accept written values; other kinds are read-only.
        /// </summary>
        public bool IsWritable => Kind is ValidatorSourceKind.Database or ValidatorSourceKind.Project;
        public override string ToString() => Name;
    }
}
