/*
 * A Unity component that ties the window's open state to its PanelRenderer and to the toolbar
 * button. Initialize must be called first. It hooks the window root and hides the panel, and once
 * the root exists it builds the tree view. Ledger data that arrives before then is held back and
 * shown once the tree exists.
 */
using System;
using System.Collections.Generic;
using KERNEL.Ledger;
using UitkForKsp2.API;
using UitkForKsp2.Controls;
using UnityEngine;
using UnityEngine.UIElements;

namespace KERNEL.UI;

/// <summary>
/// Owns the open state of the science ledger window and drives its PanelRenderer, showing or hiding it
/// and keeping the toolbar button's pressed state in step.
/// </summary>
public class LedgerWindowController : MonoBehaviour
{
    private PanelRenderer _renderer;
    private LedgerTreeView _tree;
    /// <summary>
    /// Only the most recent early ledger is kept. It is cleared once it has been shown.
    /// </summary>
    private IEnumerable<BodyEntry> _pendingLedger;

    public bool IsOpen { get; private set; }

    public event Action<bool> OpenChanged;

    public void Initialize(PanelRenderer renderer)
    {
        _renderer = renderer;
        // The setup runs when the window root becomes available, and it flushes any ledger that
        // arrived earlier.
        renderer.OnWindowRoot(root =>
        {
            var shell = root.Q<AppShell>("ledger-window");
            shell.Title = Localization.Translate(Localization.Title);
            shell.CloseClicked += () => SetOpen(false);
            _tree = new LedgerTreeView(root.Q<ScrollView>("ledger-tree"));
            if (_pendingLedger != null)
            {
                _tree.Show(_pendingLedger);
                _pendingLedger = null;
            }
        });
        // The panel starts hidden, which matches IsOpen starting out false.
        renderer.Hide();
    }

    public void ShowLedger(IEnumerable<BodyEntry> roots)
    {
        if (_tree == null)
        {
            _pendingLedger = roots;
            return;
        }
        _tree.Show(roots);
    }

    public void SetOpen(bool open)
    {
        // Setting the current value again does nothing, so listeners are told only about real
        // changes.
        if (open == IsOpen) return;

        IsOpen = open;
        // Listeners are notified before the panel is shown or hidden.
        OpenChanged?.Invoke(open);

        if (open) _renderer.Show();
        else _renderer.Hide();

        ToolbarButtons.SetPressed(open);
    }
}
