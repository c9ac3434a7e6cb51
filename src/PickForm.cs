/*
 * Shows a dialog that lists running programs with a visible, titled main window so the user can
 * pick one, and reports the choice as an executable file name. Fill builds the list at
 * construction and again on each Reload click, collapsing processes that share a name into one
 * row. Double-click and the OK button both close with OK, and the FormClosing handler either
 * copies the selected row's Tag into Picked or keeps the dialog open when nothing is selected.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

class PickForm : Form
{
    ListView lv;
    /// <summary>
    /// Holds ProcessName plus ".exe", not a full path, and stays null unless the dialog closes with
    /// OK and a row selected.
    /// </summary>
    public string Picked;

    public PickForm()
    {
        Text = "Chọn phần mềm in đang mở";
        Font = new Font("Segoe UI", 9.5f);
        ClientSize = new Size(640, 420);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;

        var info = new Label
        {
            Text = "Mở phần mềm in trước, rồi chọn nó trong danh sách:",
            AutoSize = true,
            Location = new Point(12, 10)
        };

        lv = new ListView();
        lv.View = View.Details;
        lv.FullRowSelect = true;
        lv.MultiSelect = false;
        lv.HideSelection = false;
        lv.SetBounds(12, 34, 616, 330);
        lv.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        lv.Columns.Add("Phần mềm", 380);
        lv.Columns.Add("File .exe", 210);
        lv.SmallImageList = new ImageList { ImageSize = new Size(16, 16), ColorDepth = ColorDepth.Depth32Bit };

        var ok = new Button { Text = "Chọn", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Hủy", DialogResult = DialogResult.Cancel };
        var refresh = new Button { Text = "Tải lại" };
        refresh.SetBounds(12, 376, 100, 32);
        ok.SetBounds(418, 376, 100, 32);
        cancel.SetBounds(528, 376, 100, 32);
        refresh.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        ok.Anchor = cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

        AcceptButton = ok;
        CancelButton = cancel;
        Controls.AddRange(new Control[] { info, lv, ok, cancel, refresh });

        refresh.Click += delegate { Fill(); };
        // This closes through the same FormClosing check as the OK button.
        lv.DoubleClick += delegate { if (lv.SelectedItems.Count > 0) { DialogResult = DialogResult.OK; Close(); } };
        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            // Closes by Cancel or the window's close box pass through without touching Picked.
            if (DialogResult != DialogResult.OK) return;
            if (lv.SelectedItems.Count == 0)
            {
                MessageBox.Show(this, "Chưa chọn phần mềm nào.");
                e.Cancel = true;
                return;
            }
            Picked = (string)lv.SelectedItems[0].Tag;
        };

        Fill();
    }

    void Fill()
    {
        lv.BeginUpdate();
        lv.Items.Clear();
        lv.SmallImageList.Images.Clear();
        int me = Process.GetCurrentProcess().Id;
        // Case-insensitive, so one process named "Word" and another named "WORD" produce a single
        // row, and the first in sorted order wins.
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var p in Process.GetProcesses().OrderBy(x => x.ProcessName))
        {
            try
            {
                // Reading these properties can throw for a process that has exited, so the outer
                // catch skips that process.
                if (p.Id == me || p.MainWindowHandle == IntPtr.Zero || string.IsNullOrEmpty(p.MainWindowTitle))
                    continue;
                var exe = p.ProcessName + ".exe";
                if (exe.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase)) continue;
                if (!seen.Add(exe)) continue; // gom nhiều cửa sổ con của cùng 1 phần mềm

                string title = "";
                int img = -1;
                // MainModule often throws for processes the caller lacks access to, leaving an
                // empty title and index -1, which shows the row without an icon.
                try
                {
                    string path = p.MainModule.FileName;
                    title = FileVersionInfo.GetVersionInfo(path).FileDescription ?? "";
                    // The image list keeps its own copy, so the extracted icon is released here.
                    using (var ic = Icon.ExtractAssociatedIcon(path))
                    if (ic != null) { lv.SmallImageList.Images.Add(ic); img = lv.SmallImageList.Images.Count - 1; }
                }
                catch { }

                string full = p.MainWindowTitle;
                // With description "Paint" and window title "img.png - Paint", the title already
                // contains it and stays unchanged; otherwise the description is prefixed.
                if (title.Trim() != "" && !full.Contains(title.Trim()))
                    full = title.Trim() + "  —  " + full;

                var it = new ListViewItem(full, img);
                it.SubItems.Add(exe);
                it.Tag = exe;
                lv.Items.Add(it);
            }
            catch { }
        }
        lv.EndUpdate();
    }
}
