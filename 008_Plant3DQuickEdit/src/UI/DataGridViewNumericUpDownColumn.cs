using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace Plant3DQuickEdit.UI
{
    /// <summary>
    /// This is a DataGridViewColumn that uses a numeric UpDowNControl.
    /// </summary>
    internal sealed class DataGridViewNumericUpDownColumn : DataGridViewColumn
    {

        #region Properties


        /// <summary>
        /// The Maximum value.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int Maximum { get; set; } = 100;

        /// <summary>
        /// The constructor hands the base a spin-box cell as the template, so new rows get spin-box
        /// cells. Automatic sorting is set explicitly because a base column with a custom cell type
        /// does not default to it.
        /// </summary>
        public DataGridViewNumericUpDownColumn()
            : base(new DataGridViewNumericUpDownCell())
        {
            SortMode = DataGridViewColumnSortMode.Automatic;
        }
        /// <summary>
        /// The Minimum value.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int Minimum { get; set; } = 0;
        /// <summary>
        /// Inidicates if decimal numbers are allowed on the UpDown control.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool AllowDecimal { get; set; } = false;

        /// <summary>
        /// Only spin-box cells are allowed as the template, so every cell in this column gets its
        /// Minimum and Maximum from this column. Null is still allowed and passed through.
        /// </summary>
        public override DataGridViewCell? CellTemplate
        {
            get => base.CellTemplate;
            set
            {
                if (value != null && value is not DataGridViewNumericUpDownCell)
                    throw new InvalidCastException("Must be a DataGridViewNumericUpDownCell.");

                base.CellTemplate = value;
            }
        }

        #endregion
    }
}
