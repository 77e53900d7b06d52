/*
 * Builds the setup window by hand, without a designer, and drives an install from it. OnAction
 * validates the chosen folder and locks the inputs. It then runs Installer.Run on a worker thread
 * and shows its progress reports in the bar and status label. On success the same button turns
 * into a close button; on failure the inputs unlock so the user can try again. Two flags track
 * where the window is in this sequence.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ReverieSetup;

public sealed class SetupForm : Form
{
    /// <summary>
    /// Set while an install is running, so a repeated click or Enter press cannot start a second
    /// install.
    /// </summary>
    private bool _installing;
    /// <summary>
    /// Set after a successful install; from then on the action button closes the window.
    /// </summary>
    private bool _done;

    private readonly TextBox _pathBox = new();
    private readonly CheckBox _desktop = new();
    private readonly CheckBox _startMenu = new();
    private readonly CheckBox _launch = new();
    private readonly Button _action = new();
    private readonly Button _browse = new();
    private readonly ProgressBar _bar = new();
    private readonly Label _status = new();

    public SetupForm()
    {
        Text = "ReverieDesktop 安装程序";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(620, 452);
        BackColor = Color.FromArgb(254, 247, 255);
        Font = new Font("Microsoft YaHei UI", 9f);
        // Scales the fixed pixel positions below with the screen DPI.
        AutoScaleMode = AutoScaleMode.Dpi;

        try
        {
            // Takes the icon embedded in this executable; if that fails, the default form icon
            // stays.
            var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (icon is not null)
            {
                Icon = icon;
            }
        }
        catch
        {
        }

        // Must run after the icon is set, because BuildUi copies Icon into the header picture.
        BuildUi();
    }

    private void BuildUi()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 88, BackColor = Color.FromArgb(247, 242, 250), Padding = new Padding(24, 18, 24, 12) };
        var iconBox = new PictureBox
        {
            Size = new Size(48, 48),
            Location = new Point(24, 20),
            SizeMode = PictureBoxSizeMode.Zoom,
        };
        try
        {
            iconBox.Image = Icon?.ToBitmap();
        }
        catch
        {
        }

        var brand = new Label { Text = "ReverieDesktop", Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Regular), ForeColor = Color.FromArgb(29, 27, 32), Location = new Point(88, 18), AutoSize = true };
        var sub = new Label { Text = $"AI Agent 工作台 · 版本 {Program.Version}", ForeColor = Color.FromArgb(73, 69, 79), Location = new Point(90, 50), AutoSize = true };
        header.Controls.Add(iconBox);
        header.Controls.Add(brand);
        header.Controls.Add(sub);

        var intro = new Label
        {
            Text = "安装程序会把 ReverieDesktop 安装到你的账户目录，不需要管理员权限。\r\n登录你的 Reverie API 账号即可使用全部号池与额度。",
            ForeColor = Color.FromArgb(73, 69, 79),
            Location = new Point(24, 108),
            Size = new Size(572, 44),
        };

        var pathLabel = new Label { Text = "安装位置", ForeColor = Color.FromArgb(73, 69, 79), Location = new Point(24, 162), AutoSize = true };
        _pathBox.Location = new Point(24, 186);
        _pathBox.Size = new Size(468, 28);
        _pathBox.Text = Paths.Default;
        _pathBox.BorderStyle = BorderStyle.FixedSingle;
        _pathBox.BackColor = Color.White;

        _browse.Text = "浏览…";
        _browse.Location = new Point(500, 185);
        _browse.Size = new Size(96, 30);
        _browse.FlatStyle = FlatStyle.Flat;
        _browse.FlatAppearance.BorderColor = Color.FromArgb(121, 116, 126);
        _browse.BackColor = Color.FromArgb(247, 242, 250);
        _browse.Click += (_, _) =>
        {
            // Opens at the current text so the user starts from the folder already shown.
            using var dialog = new FolderBrowserDialog { SelectedPath = _pathBox.Text, Description = "选择安装位置" };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                _pathBox.Text = dialog.SelectedPath;
            }
        };

        _desktop.Text = "在桌面创建快捷方式";
        _desktop.Location = new Point(24, 232);
        _desktop.AutoSize = true;
        _desktop.Checked = true;

        _startMenu.Text = "在开始菜单创建快捷方式";
        _startMenu.Location = new Point(24, 258);
        _startMenu.AutoSize = true;
        _startMenu.Checked = true;

        _launch.Text = "安装完成后立即运行";
        _launch.Location = new Point(24, 284);
        _launch.AutoSize = true;
        _launch.Checked = true;

        _bar.Location = new Point(24, 330);
        _bar.Size = new Size(572, 8);
        _bar.Style = ProgressBarStyle.Continuous;

        _status.Text = "准备就绪";
        _status.ForeColor = Color.FromArgb(73, 69, 79);
        _status.Location = new Point(24, 346);
        _status.Size = new Size(572, 22);

        _action.Text = "安装";
        _action.Location = new Point(452, 386);
        _action.Size = new Size(144, 40);
        _action.FlatStyle = FlatStyle.Flat;
        _action.FlatAppearance.BorderSize = 0;
        _action.BackColor = Color.FromArgb(103, 80, 164);
        _action.ForeColor = Color.White;
        _action.Font = new Font("Microsoft YaHei UI", 10f);
        _action.Click += (_, _) => OnAction();

        Controls.AddRange(new Control[] { header, intro, pathLabel, _pathBox, _browse, _desktop, _startMenu, _launch, _bar, _status, _action });
        // Pressing Enter triggers the same handler as clicking the action button.
        AcceptButton = _action;
    }

    /// <summary>
    /// async void because it is called from a click handler. Every exception from the install is
    /// caught below, so none escapes to the message loop.
    /// </summary>
    private async void OnAction()
    {
        if (_done)
        {
            Close();
            return;
        }

        if (_installing)
        {
            return;
        }

        var target = _pathBox.Text.Trim();
        if (target.Length == 0)
        {
            MessageBox.Show(this, "请选择安装位置", "ReverieDesktop", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // Turns a relative entry into a full path based on the current directory. Text that is
            // not a valid path throws, and the user sees a warning instead of a failed install.
            target = Path.GetFullPath(target);
        }
        catch
        {
            MessageBox.Show(this, "安装路径无效", "ReverieDesktop", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _installing = true;
        SetInputs(false);
        // SetInputs leaves the action button alone, so it is disabled here separately.
        _action.Enabled = false;
        _bar.Value = 0;

        // Created on the UI thread, so each report is posted back to that thread and may update
        // the controls directly.
        var progress = new Progress<(int percent, string status)>(report =>
        {
            // Clamped because a ProgressBar throws when given a value outside 0 to 100.
            _bar.Value = Math.Min(Math.Max(report.percent, 0), 100);
            _status.Text = report.status;
        });

        try
        {
            // The checkbox states are read here on the UI thread, because the worker thread must
            // not touch controls.
            var desktop = _desktop.Checked;
            var startMenu = _startMenu.Checked;
            var launch = _launch.Checked;

            // Runs the install off the UI thread to keep the window responsive. Any exception it
            // throws is rethrown at this await and handled by the catch below.
            await Task.Run(() => Installer.Run(target, desktop, startMenu, launch, progress));

            // From here the next click closes the window instead of installing again.
            _done = true;
            _bar.Value = 100;
            _status.Text = "安装完成，可以从桌面或开始菜单启动。";
            _action.Text = "完成";
            _action.Enabled = true;
        }
        catch (Exception ex)
        {
            // Unlocks the inputs and the button so the user can change the folder or options and
            // retry.
            _installing = false;
            SetInputs(true);
            _action.Enabled = true;
            _status.Text = "安装失败";
            MessageBox.Show(this, $"安装失败：\n{ex.Message}", "ReverieDesktop", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Cleared on both outcomes; after a success, _done decides what the button does.
            _installing = false;
        }
    }

    private void SetInputs(bool enabled)
    {
        _pathBox.Enabled = enabled;
        _browse.Enabled = enabled;
        _desktop.Enabled = enabled;
        _startMenu.Enabled = enabled;
        _launch.Enabled = enabled;
    }
}
