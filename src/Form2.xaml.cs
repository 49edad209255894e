using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;


namespace FirmwareDownloader
{
    /// <summary>
    /// Hex editor for the system data block. Each row shows 16 bytes, and the row header holds
    /// the address of its first byte. An edit is written straight into the buffer it was given.
    /// </summary>
    public partial class Form2 : Window
    {
        byte[] memory = null;
        int base_addr = 0;
        MainWindow parent_form = null;

        public Form2()
        {
            InitializeComponent();
        }

        public void SetMemoryBuffer(byte[] buffer)
        {
            memory = buffer;
            DataTable table = new DataTable();
            for (int i = 0; i < 16; i++)
            {
                table.Columns.Add(i.ToString("X2"), typeof(string));
            }
            for (int row = 0; row < memory.Length / 16; row++)
            {
                DataRow data_row = table.NewRow();
                for (int i = 0; i < 16; i++)
                {
                    data_row[i] = memory[row * 16 + i].ToString("X2");
                }
                table.Rows.Add(data_row);
            }
            dataGridMemory.ItemsSource = table.DefaultView;
        }

        public void SetBaseAddr(int addr)
        {
            base_addr = addr;
        }

        public void SetParentForm(MainWindow parent)
        {
            parent_form = parent;
        }

        private void dataGridMemory_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            e.Row.Header = (base_addr + e.Row.GetIndex() * 16).ToString("X8");
        }

        /// <summary>
        /// Runs before the cell's text is committed to the table, so the text is set here to what
        /// the buffer holds: the new byte when it parses as one hex byte, the old one otherwise.
        /// </summary>
        private void dataGridMemory_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit)
            {
                return;
            }
            int index = e.Row.GetIndex() * 16 + dataGridMemory.Columns.IndexOf(e.Column);
            TextBox box = (TextBox)e.EditingElement;
            byte value;
            if (byte.TryParse(box.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
            {
                memory[index] = value;
                parent_form.updateSystemDataOnUI();
            }
            box.Text = memory[index].ToString("X2");
        }
    }
}
