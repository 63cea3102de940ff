using System;
using System.Windows.Forms;

namespace Sys5Comms
{
    /// <summary>
    /// Shows the register mirror: one row per handle with its address and value, refreshed every
    /// 500 ms while open. It reads the mirror only and sends nothing to the instrument.
    /// </summary>
    public class ModbusViewWindow : Form
    {
        private ListView registerList = new ListView();
        private Timer refreshTimer = new Timer();

        public ModbusViewWindow()
        {
            Text = "Modbus Monitor";
            registerList.View = View.Details;
            registerList.Dock = DockStyle.Fill;
            registerList.Columns.Add("Register", 120);
            registerList.Columns.Add("Address", 70);
            registerList.Columns.Add("Value", 70);
            foreach (System5Address handle in Enum.GetValues(typeof(System5Address)))
                registerList.Items.Add(new ListViewItem(new string[] { handle.ToString(), "", "" }));
            Controls.Add(registerList);
            RefreshValues();

            refreshTimer.Interval = 500;
            refreshTimer.Tick += delegate { RefreshValues(); };
            refreshTimer.Start();
            FormClosed += delegate { refreshTimer.Dispose(); };
        }

        private void RefreshValues()
        {
            foreach (ListViewItem item in registerList.Items)
            {
                item.SubItems[1].Text = CommsManager.GetAddressOf((System5Address)item.Index).ToString();
                item.SubItems[2].Text = CommsManager.GetValueOf((System5Address)item.Index).ToString();
            }
        }
    }
}
