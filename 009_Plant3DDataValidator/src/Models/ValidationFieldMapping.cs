/*
 * Plain models for a three-way field mapping and for an extra result column tied to one source
 * letter.
 */
namespace Plant3DDataValidator.Models
{
    public sealed class ValidationFieldMapping
    {
        public string FieldA { get; set; } = "";
        public string FieldB { get; set; } = "";
        public string FieldC { get; set; } = "";

        /// <summary>
        /// An empty field still shows, e.g. "Tag = Tag = " when FieldC is empty.
        /// </summary>
        public override string ToString()
            => FieldA + " = " + FieldB + " = " + FieldC;
    }

    public sealed class ValidationResultPropertyColumn
    {
        public string Source { get; set; } = "A";
        public string Field { get; set; } = "";
        /// <summary>
        /// Example: Source "B" and Field "Size" give "B Size".
        /// </summary>
        public string Header => Source + " " + Field;
        public override string ToString() => Header;
    }
}
