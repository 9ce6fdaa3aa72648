using System;
using System.ComponentModel;
using System.Windows.Forms;

using static System.MathCompatibility;

namespace Plant3DQuickEdit.UI
{
    /// <summary>
    /// This control is used as the editing control inside a DataGridView cell.
    /// It inherits from NumericUpDown and implements IDataGridViewEditingControl.
    /// </summary>
    internal sealed class NumericUpDownEditingControl : NumericUpDown, IDataGridViewEditingControl
    {
        #region Primary Functions

        public NumericUpDownEditingControl()
        {
            this.BorderStyle = BorderStyle.None;
        }

        #endregion

        #region IDataGridViewEditingControl Properties

        /// <summary>
        /// Stores the corresponding DataGridView (cell) row index.
        /// </summary>
        /// <remarks>
        /// This property is never read, and always assigned by DataGridView.
        /// </remarks>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int EditingControlRowIndex { get; set; } = -1;

        private DataGridView? _grid;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        /// <summary>
        /// Stores the corresponding DataGridView that this control is a member of.
        /// </summary>
        public DataGridView? EditingControlDataGridView
        {
            get => _grid;
            set => _grid = value;
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        /// <summary>
        /// This property should convert the control's value to a string.
        /// </summary>
        /// <remarks>
        /// Only needed because we have a custom DataGridViewCell, otherwise we would not need to implement IDataGridViewEditingControl.
        /// </remarks>
        public object? EditingControlFormattedValue
        {
            // Value is a decimal. The cast truncates any fraction, and it throws if the value lies
            // outside the int range.
            get => ((int)Value).ToString();
            set
            {
                // Text that does not parse as an int is ignored and the current Value stays.
                // Parsed numbers are clamped so the NumericUpDown does not throw on out-of-range
                // input.
                if (value != null && int.TryParse(value?.ToString(), out int result))
                    Value = Clamp(result, (int)Minimum, (int)Maximum);
            }
        }

        private bool _valueChanged = false;
        /// <summary>
        /// Stores if the editing control value changed.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool EditingControlValueChanged
        {
            get => _valueChanged;
            set => _valueChanged = value;
        }
        /// <summary>
        /// The cursor to use when the pointer is over the area the hosted DataGridView uses to display the editing control.
        /// </summary>
        public Cursor EditingPanelCursor => Cursors.Default;

        /// <summary>
        /// Gets a value indicating whether the editing control must be repositioned when its value changes.
        /// </summary>
        public bool RepositionEditingControlOnValueChange => false;

        #endregion

        #region IDataGridViewEditingControl Methods

        /// <summary>
        /// Called by DataGridView when the editing control is attached to a grid cell.
        /// </summary>
        /// <param name="dataGridViewCellStyle"></param>
        public void ApplyCellStyleToEditingControl(DataGridViewCellStyle dataGridViewCellStyle)
        {
            this.Font = dataGridViewCellStyle.Font;
            this.ForeColor = dataGridViewCellStyle.ForeColor;
            this.BackColor = dataGridViewCellStyle.BackColor;
        }

        /// <summary>
        /// Determines if the specified key is a regular input key or a special key that requires preprocessing.
        /// </summary>
        /// <param name="keyData"></param>
        /// <param name="dataGridViewWantsInputKey"></param>
        /// <returns></returns>
        public bool EditingControlWantsInputKey(Keys keyData, bool dataGridViewWantsInputKey)
        {
            // Only the key code is compared, so modifiers such as Shift or Ctrl do not change the
            // result.
            switch (keyData & Keys.KeyCode)
            {
                case Keys.End:
                case Keys.Home:
                case Keys.Left:
                case Keys.Up:
                case Keys.Right:
                case Keys.Down:
                    // These navigation keys always stay with the spin box, so Up and Down step the
                    // value instead of moving the grid's current cell.
                    return true;
                default:
                    // Every other key goes to the grid only when the grid asks for it.
                    return !dataGridViewWantsInputKey;
            }
        }

        /// <summary>
        /// Returns the formatted value of the cell's data.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public object? GetEditingControlFormattedValue(DataGridViewDataErrorContexts context)
        {
            return ((int)Value).ToString();
        }

        /// <summary>
        /// Called by the DataGridView to notify the editing control that editing has started.
        /// </summary>
        /// <param name="selectAll"></param>
        public void PrepareEditingControlForEdit(bool selectAll)
        {
            // The text is selected only when the grid asks for select-all. Focus follows so that
            // typing replaces the selection.
            if (selectAll)
            {
                Select(0, this.Text.Length);
                Focus();
            }
        }
        #endregion


        /// <summary>
        /// Every value change, including the one made while the cell is being set up, marks the
        /// cell dirty. Without this the grid would not commit the edit when the cell is left.
        /// </summary>
        protected override void OnValueChanged(EventArgs e)
        {
            base.OnValueChanged(e);
            _valueChanged = true;
            // This does nothing until the grid has assigned EditingControlDataGridView.
            _grid?.NotifyCurrentCellDirty(true);
        }
    }
}
