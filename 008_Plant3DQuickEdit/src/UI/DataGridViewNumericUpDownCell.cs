/*
 * Defines a grid cell that holds whole numbers and edits them with NumericUpDownEditingControl.
 * When editing starts, the cell takes its range from the owning DataGridViewNumericUpDownColumn,
 * or uses 0 to 100 without one. It then converts its stored value to an int and clamps it into
 * that range. For display, int and decimal values become whole-number text.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

using static System.MathCompatibility;

namespace Plant3DQuickEdit.UI
{
    /// <summary>
    /// This is a DataGridViewCell that uses a NumericUpDownEditingControl.
    /// </summary>
    internal sealed class DataGridViewNumericUpDownCell : DataGridViewTextBoxCell
    {
        public override Type EditType
        {
            get => typeof(NumericUpDownEditingControl);
        }
        public override Type ValueType
        {
            get => typeof(int);
        }
        public override object DefaultNewRowValue
        {
            get => 0;
        }

        public override void InitializeEditingControl(int rowIndex, 
                                                      object? initialFormattedValue, 
                                                      DataGridViewCellStyle? dataGridViewCellStyle)
        {
            base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);

            var ctl = DataGridView?.EditingControl as NumericUpDownEditingControl;
            if (ctl is not null)
            {
                var col = OwningColumn as DataGridViewNumericUpDownColumn;
                ctl.Minimum = col?.Minimum ?? 0;
                ctl.Maximum = col?.Maximum ?? 100;
                ctl.DecimalPlaces = col?.AllowDecimal == true ? 0 : 0;

                int cur = 0;
                // Tries the stored value as an int, then as a decimal (truncated, so 7.9 becomes
                // 7), then as parsed text, then the formatted text; if none works, 0 is used.
                if (this.Value is int i) cur = i;
                else if (this.Value is decimal d) cur = (int)d;
                else if (this.Value != null && int.TryParse(this.Value.ToString(), out int parsedValue)) cur = parsedValue;
                else if (initialFormattedValue != null && int.TryParse(initialFormattedValue.ToString(), out int parsedFormatted)) cur = parsedFormatted;

                // NumericUpDown refuses values outside Minimum to Maximum, so with a range of 0 to
                // 100 a stored 150 is set as 100.
                ctl.Value = Clamp(cur, (int)ctl.Minimum, (int)ctl.Maximum);
                // Loading the editor is not a user edit, so the cell starts out clean.
                ((IDataGridViewEditingControl)ctl).EditingControlValueChanged = false;
                // Setting ctl.Value runs the editor's OnValueChanged, which marked the cell dirty;
                // this reverses that.
                DataGridView?.NotifyCurrentCellDirty(false);
            }
        }

        protected override object? GetFormattedValue(object? value,
                                                    int rowIndex,
                                                    ref DataGridViewCellStyle? cellStyle,
                                                    TypeConverter? valueTypeConverter,
                                                    TypeConverter? formattedValueTypeConverter,
                                                    DataGridViewDataErrorContexts context)
        {
            if (value is int i)
                return i.ToString();

            // Decimals are truncated toward zero, so 3.7 displays as 3 and -3.7 as -3.
            if (value is decimal d)
                return ( (int)d ).ToString();

            // Any other value shows its own text, and null shows as 0.
            return value?.ToString() ?? "0";
        }

    }
}
