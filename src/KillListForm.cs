using System.Diagnostics;

namespace PubgLatencyOptimizer;

/// <summary>
/// "게임 중 종료할 앱": the user picks apps from those running now; the runtime booster closes
/// them once when a game session starts. The list is kept in AppSettings.KillListProcesses.
/// </summary>
internal sealed class KillListForm : Form
{
    private readonly AppSettings _settings;
    private readonly ListBox _runningList = new() { SelectionMode = SelectionMode.MultiExtended, IntegralHeight = false };
    private readonly ListBox _selectedList = new() { SelectionMode = SelectionMode.MultiExtended, IntegralHeight = false };

    public KillListForm(AppSettings settings)
    {
        _settings = settings;
        Text = "게임 중 종료할 앱";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 400);

        var hint = new Label
        {
            Text = "선택한 앱은 게임 시작 시 한 번 종료하며 자동으로 다시 실행하지 않습니다.",
            Location = new Point(12, 10),
            Size = new Size(536, 20)
        };
        var runningLabel = new Label { Text = "실행 중인 앱", Location = new Point(12, 36), Size = new Size(220, 18) };
        var selectedLabel = new Label { Text = "종료할 앱", Location = new Point(328, 36), Size = new Size(220, 18) };
        _runningList.Location = new Point(12, 56);
        _runningList.Size = new Size(220, 290);
        _selectedList.Location = new Point(328, 56);
        _selectedList.Size = new Size(220, 290);
        var addButton = new Button { Text = "추가 →", Location = new Point(242, 130), Size = new Size(76, 30) };
        var removeButton = new Button { Text = "← 제거", Location = new Point(242, 170), Size = new Size(76, 30) };
        var reloadButton = new Button { Text = "새로 고침", Location = new Point(242, 230), Size = new Size(76, 30) };
        // The save button has no DialogResult, so the dialog stays open when saving fails. Only
        // SaveAndClose sets OK and closes it.
        var saveButton = new Button { Text = "저장", Location = new Point(372, 358), Size = new Size(84, 30) };
        // Cancel closes with DialogResult.Cancel and never touches _settings, so the saved list
        // stays as it was.
        var cancelButton = new Button { Text = "취소", Location = new Point(464, 358), Size = new Size(84, 30), DialogResult = DialogResult.Cancel };
        addButton.Click += (_, _) => MoveSelected(_runningList, _selectedList);
        removeButton.Click += (_, _) => MoveSelected(_selectedList, _runningList);
        reloadButton.Click += (_, _) => LoadRunningApps();
        saveButton.Click += (_, _) => SaveAndClose();
        _runningList.DoubleClick += (_, _) => MoveSelected(_runningList, _selectedList);
        _selectedList.DoubleClick += (_, _) => MoveSelected(_selectedList, _runningList);
        Controls.AddRange(new Control[] { hint, runningLabel, selectedLabel, _runningList, _selectedList, addButton, removeButton, reloadButton, saveButton, cancelButton });
        AcceptButton = saveButton;
        CancelButton = cancelButton;

        // Saved picks are loaded before the running list is filled, so LoadRunningApps can leave
        // out names that are already picked.
        foreach (var name in _settings.KillListProcesses)
            _selectedList.Items.Add(name);
        LoadRunningApps();
    }

    /// <summary>
    /// Process names of this session, without those the kill list never closes and those already
    /// picked.
    /// </summary>
    private void LoadRunningApps()
    {
        // Several instances of one app share a process name. The set keeps one entry per name,
        // ignoring case, and keeps the list sorted.
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            // Every Process object from GetProcesses is disposed, including those that fail or are
            // filtered out.
            using (process)
            {
                try
                {
                    if (PubgTargets.IsInCurrentSession(process) && !RuntimeBooster.IsProtectedProcessName(process.ProcessName))
                        names.Add(process.ProcessName);
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // It exited while the list was read.
                }
            }
        }
        // BeginUpdate and EndUpdate hold the repaint until the whole list has been rebuilt.
        _runningList.BeginUpdate();
        _runningList.Items.Clear();
        foreach (var name in names)
        {
            // A name picked with different casing still counts as picked, so it never shows in
            // both lists.
            if (!_selectedList.Items.Cast<string>().Contains(name, StringComparer.OrdinalIgnoreCase))
                _runningList.Items.Add(name);
        }
        _runningList.EndUpdate();
    }

    private static void MoveSelected(ListBox from, ListBox to)
    {
        // SelectedItems changes as items are removed, so it is copied to an array before the loop.
        foreach (var name in from.SelectedItems.Cast<string>().ToArray())
        {
            from.Items.Remove(name);
            // A name taken off the kill list goes back to the running list even if that app is no
            // longer running. The next reload drops it.
            to.Items.Add(name);
        }
    }

    private void SaveAndClose()
    {
        // The old list is kept so memory can be put back to match the file when Save fails.
        var previous = _settings.KillListProcesses;
        // A new list, so a runtime refresh reading the old one is never disturbed.
        _settings.KillListProcesses = _selectedList.Items.Cast<string>().ToList();
        if (!_settings.Save())
        {
            _settings.KillListProcesses = previous;
            MessageBox.Show(this, "설정을 저장하지 못했습니다.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }
}
