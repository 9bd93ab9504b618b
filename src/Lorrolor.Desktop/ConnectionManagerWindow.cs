/*
 * A WPF dialog for working with engine connections, in two modes chosen by isEditor: a list for
 * connecting, marking a default and deleting, and an editor for creating or changing a remote
 * connection. Render rebuilds the whole visual tree for the current mode, while the name, address,
 * color and error controls are created once and moved into each new tree so typed input survives.
 * Each localized string set during a render has a matching closure in textUpdates, so a language
 * change can retranslate in place while editing or busy. Connect and save attempts go through Run,
 * which marks the window busy, disables the registered controls and turns exceptions into
 * localization keys shown as feedback. Closing cancels any running attempt and unsubscribes from
 * the app's events.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Lorrolor.Desktop.Core;

namespace Lorrolor.Desktop;

public sealed class ConnectionManagerWindow : Window
{
    /// <summary>
    /// main is the owner window; it supplies the current connection and carries out the actual
    /// connection attempts.
    /// </summary>
    private readonly App app;
    private readonly MainWindow main;
    private Localization T => app.Text;
    /// <summary>
    /// These four controls outlive every render, which is why Render detaches them from their old
    /// panels before building a new tree.
    /// </summary>
    private readonly TextBox name = new();
    private readonly TextBox address = new();
    private readonly ComboBox color = new() { IsEditable = false };
    private readonly TextBlock error = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 12, 0, 12)
    };
    /// <summary>
    /// Assigned only by editor renders; while it is null, UpdateInsecureWarning does nothing.
    /// </summary>
    private TextBlock? insecureWarning;
    /// <summary>
    /// Buttons and editor inputs registered by the current render; Run disables them, and Render
    /// keeps them disabled while busy.
    /// </summary>
    private readonly List<Control> controls = [];
    /// <summary>
    /// Rebuilt on every Render; each closure reapplies one localized string to an element of the
    /// current tree.
    /// </summary>
    private readonly List<Action> textUpdates = [];
    /// <summary>
    /// Connection being edited; null while in the editor means a new connection is being created.
    /// </summary>
    private EngineConnection? editing;
    /// <summary>
    /// Token source of the running Run call, kept so the Closed handler can cancel it.
    /// </summary>
    private CancellationTokenSource? operation;
    private bool isEditor;
    private bool busy;
    private bool closed;
    /// <summary>
    /// Set after a settingsError failure, so the reload button stays visible even once settings
    /// report as available.
    /// </summary>
    private bool needsReload;
    /// <summary>
    /// Key of the feedback currently shown, kept so RefreshText can retranslate it; Render clears
    /// it.
    /// </summary>
    private string? feedbackKey;

    public ConnectionManagerWindow(App app, MainWindow main)
    {
        this.app = app;
        this.main = main;
        Owner = main;
        Width = 540;
        Height = 430;
        MinWidth = 460;
        MinHeight = 220;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        error.Foreground = (Brush)FindResource("ErrorForeground");
        AutomationProperties.SetAutomationId(name, "ConnectionName");
        AutomationProperties.SetAutomationId(address, "ConnectionAddress");
        AutomationProperties.SetAutomationId(color, "ConnectionColor");
        AutomationProperties.SetAutomationId(error, "ConnectionFeedback");
        // Hooked once here rather than per render, because the address box is reused across
        // renders.
        address.TextChanged += (_, _) => UpdateInsecureWarning();
        Render();
        T.Changed += RefreshText;
        app.StoreChanged += RefreshList;
        // closed is set first so continuations still awaiting in Submit, Connect and Run see it
        // and leave the UI alone.
        Closed += (_, _) =>
        {
            closed = true;
            operation?.Cancel();
            main.CancelPending(true);
            T.Changed -= RefreshText;
            app.StoreChanged -= RefreshList;
        };
        // Escape is left to an open color drop-down or row context menu so it closes that popup
        // first; otherwise it acts like the cancel button.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Escape || color.IsDropDownOpen ||
                controls.OfType<Button>().Any(c => c.ContextMenu?.IsOpen == true))
            {
                return;
            }
            e.Handled = true;
            Cancel();
        };
    }

    /// <summary>
    /// Store changes rebuild only the idle list view; in the editor or during an operation the tree
    /// is left as it is.
    /// </summary>
    private void RefreshList()
    {
        if (!closed && !busy && !isEditor)
        {
            Render();
        }
    }

    /// <summary>
    /// While editing or busy, text is updated in place so focus, the selection and the disabled
    /// state survive; in the idle list a full Render is enough.
    /// </summary>
    private void RefreshText()
    {
        if (closed)
        {
            return;
        }
        if (busy || isEditor)
        {
            // Editor with no connection gives "newConnection", editor with a connection gives
            // "editConnection", and the list gives "manage".
            Title = T[isEditor ? editing is null ? "newConnection" : "editConnection" : "manage"];
            foreach (var update in textUpdates)
            {
                update();
            }
            foreach (ComboBoxItem item in color.Items)
            {
                if (item.Tag is string name)
                {
                    if (item.Content is StackPanel panel)
                    {
                        // The label is the last TextBlock in the panel built by Edit; the color
                        // swatch comes before it.
                        panel.Children.OfType<TextBlock>().Last().Text = T["color-" + name];
                        AutomationProperties.SetName(item, T["color-" + name]);
                    }
                }
            }
            if (feedbackKey is not null)
            {
                error.Text = T[feedbackKey];
            }
        }
        else
        {
            Render();
        }
    }

    private void Feedback(string key)
    {
        feedbackKey = key;
        error.Text = T[key];
    }

    /// <summary>
    /// A WPF element can have only one logical parent, so the reused controls must leave their old
    /// panels before being added here, or Add would throw.
    /// </summary>
    private void Render()
    {
        Content = null;
        foreach (var element in new FrameworkElement[] { name, address, color, error })
        {
            (element.Parent as Panel)?.Children.Remove(element);
        }
        controls.Clear();
        textUpdates.Clear();
        feedbackKey = null;
        // Inputs are re-enabled here; the loop at the end disables them again when busy.
        address.IsEnabled = color.IsEnabled = name.IsEnabled = true;
        Title = T[isEditor ? editing is null ? "newConnection" : "editConnection" : "manage"];
        // In list mode the height is 160 plus 60 per connection, capped at 450: 3 connections give
        // 340, and 5 give 460, capped to 450. With no store it is sized as if there were one row
        // (220).
        Height = isEditor ? 430 : Math.Min(450, 160 + 60 * (app.Store?.Connections.Count ?? 1));
        var root = new DockPanel { Margin = new Thickness(20) };
        var content = new StackPanel();
        content.Children.Add(error);
        var actions = new DockPanel();
        var commands = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        var cancel = new Button { Content = T["cancel"] };
        textUpdates.Add(() => cancel.Content = T["cancel"]);
        AutomationProperties.SetAutomationId(cancel, "ConnectionCancel");
        cancel.Click += (_, _) => Cancel();
        commands.Children.Add(cancel);
        if (isEditor)
        {
            // "connect" for a new connection and "save" for an existing one; IsDefault lets Enter
            // submit.
            AddAsync(commands, editing is null ? "connect" : "save", Submit, isDefault: true);
        }
        // Docked right and added first; DockPanel fills its last child, which is why the
        // new-connection button is left-aligned.
        DockPanel.SetDock(commands, Dock.Right);
        actions.Children.Add(commands);
        if (!isEditor)
        {
            Add(actions, "newConnection", () => Edit(null), !app.SettingsUnavailable).HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        }
        if (needsReload || app.SettingsUnavailable)
        {
            Add(actions, "reloadConnections", () =>
            {
                // needsReload stays true when ReloadSettings returns false, so the button remains
                // available for another try.
                needsReload = !app.ReloadSettings();
                Render();
            }, true);
        }
        content.Children.Add(actions);
        DockPanel.SetDock(content, Dock.Bottom);
        root.Children.Add(content);
        var body = new StackPanel();
        if (isEditor)
        {
            Label(body, "name", name);
            Label(body, "address", address);
            // A connection the registry reports as active keeps its address fixed, and the hint
            // text explains that.
            address.IsReadOnly = editing != null && app.Registry.IsActive(editing.Id);
            var hint = new TextBlock
            {
                Text = T[address.IsReadOnly ? "activeConnectionAddress" : "addressHint"],
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("MutedForeground"),
                Margin = new Thickness(0, 8, 0, 12)
            };
            textUpdates.Add(() => hint.Text = T[address.IsReadOnly ? "activeConnectionAddress" : "addressHint"]);
            body.Children.Add(hint);
            insecureWarning = new TextBlock
            {
                Text = T["insecureHttpWarning"],
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.DarkOrange,
                Margin = new Thickness(0, 0, 0, 12)
            };
            body.Children.Add(insecureWarning);
            // The closure captures this render's TextBlock, not the field, which a later render
            // replaces.
            var warning = insecureWarning;
            textUpdates.Add(() => warning.Text = T["insecureHttpWarning"]);
            // Sets the initial visibility for the address already filled in by Edit.
            UpdateInsecureWarning();
            Label(body, "titleBarColor", color);
            controls.Add(name);
            controls.Add(address);
            controls.Add(color);
        }
        else
        {
            RenderList(body);
        }
        root.Children.Add(new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        Content = root;
        // Run and Mutate call Feedback after Render, so their message replaces whatever is set
        // here.
        if (app.SettingsUnavailable)
        {
            Feedback("settingsError");
        }
        else
        {
            error.Text = "";
        }
        // Buttons created disabled, for example while settings are unavailable, stay disabled; the
        // others are disabled only while busy.
        foreach (var c in controls)
        {
            c.IsEnabled = c.IsEnabled && !busy;
        }
    }

    private void RenderList(Panel body)
    {
        // Without a store, only the main window's current connection is listed.
        foreach (var connection in app.Store?.Connections ?? new[] { main.Connection })
        {
            var current = connection.Id == main.Connection.Id;
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var title = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            if (current)
            {
                var badge = new TextBlock { Text = T["currentConnection"], VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) };
                textUpdates.Add(() => badge.Text = T["currentConnection"]);
                title.Children.Add(badge);
            }
            // Only remote connections get the default toggle and the edit/delete menu; a local
            // connection shows a plain star only when it is the default.
            if (connection.Kind == EngineConnectionKind.Remote)
            {
                // Clicking the current default clears it (null); clicking any other makes it the
                // default.
                var favorite = Add(title, "setDefault", () => Mutate(() => app.Store!.SetDefault(app.Store.DefaultConnectionId == connection.Id ? null : connection.Id)), !app.SettingsUnavailable);
                favorite.Content = app.Store?.DefaultConnection.Id == connection.Id ? "★" : "☆";
                favorite.ToolTip = T["setDefault"];
                AutomationProperties.SetName(favorite, T["setDefault"] + ": " + app.ConnectionName(connection));
                textUpdates.Add(() =>
                {
                    favorite.ToolTip = T["setDefault"];
                    AutomationProperties.SetName(favorite, T["setDefault"] + ": " + app.ConnectionName(connection));
                });
                // The "…" button has an empty action; its menu is opened by the Click handler
                // attached below. Being registered in controls, it is disabled during operations.
                var more = Add(title, "editConnection", () => { }, !app.SettingsUnavailable);
                more.Content = "…";
                more.ToolTip = T["editConnection"];
                AutomationProperties.SetName(more, T["editConnection"] + ": " + app.ConnectionName(connection));
                var menu = new ContextMenu();
                var edit = new MenuItem { Header = T["editConnection"] };
                edit.Click += (_, _) => Edit(connection);
                menu.Items.Add(edit);
                // Active connections cannot be deleted, and deletion asks for confirmation first.
                var remove = new MenuItem { Header = T["delete"], IsEnabled = !app.Registry.IsActive(connection.Id) };
                remove.Click += (_, _) =>
                {
                    if (NativeDialog.Confirm(this, T, "delete", T["removeWarning"], "delete"))
                    {
                        Mutate(() => app.Store!.Remove(connection.Id));
                    }
                };
                menu.Items.Add(remove);
                textUpdates.Add(() =>
                {
                    more.ToolTip = T["editConnection"];
                    AutomationProperties.SetName(more, T["editConnection"] + ": " + app.ConnectionName(connection));
                    edit.Header = T["editConnection"];
                    remove.Header = T["delete"];
                });
                more.ContextMenu = menu;
                more.Click += (_, _) => { menu.PlacementTarget = more; menu.IsOpen = true; };
            }
            else if (app.Store?.DefaultConnection.Id == connection.Id)
            {
                var favorite = new TextBlock { Text = "★", ToolTip = T["setDefault"], VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(6) };
                textUpdates.Add(() => favorite.ToolTip = T["setDefault"]);
                title.Children.Add(favorite);
            }
            DockPanel.SetDock(title, Dock.Right);
            row.Children.Add(title);
            // The whole row button starts a connection through Connect and Run; stretched content
            // lets the name take the row's width.
            var select = AddAsync(row, "connect", () => Connect(connection));
            select.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            select.Background = current ? SystemColors.ControlLightBrush : Brushes.Transparent;
            var nameAndOrigin = new StackPanel();
            var connectionName = new TextBlock { Text = app.ConnectionName(connection), FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal, TextTrimming = TextTrimming.CharacterEllipsis };
            textUpdates.Add(() => connectionName.Text = app.ConnectionName(connection));
            nameAndOrigin.Children.Add(connectionName);
            var remote = connection.Kind == EngineConnectionKind.Remote;
            if (remote)
            {
                nameAndOrigin.Children.Add(new TextBlock
                {
                    Text = connection.Origin.Value,
                    Foreground = (Brush)FindResource("MutedForeground"),
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            }
            var insecure = remote && connection.Origin.Uri.Scheme == Uri.UriSchemeHttp;
            if (insecure)
            {
                var warning = new TextBlock
                {
                    Text = T["insecureHttpLabel"],
                    Foreground = Brushes.DarkOrange,
                    FontSize = 11
                };
                textUpdates.Add(() => warning.Text = T["insecureHttpLabel"]);
                nameAndOrigin.Children.Add(warning);
            }
            select.Content = nameAndOrigin;
            // The tooltip and the automation name are rebuilt on language change by the closure
            // below.
            select.ToolTip = app.ConnectionName(connection) + (remote ? "\n" + connection.Origin.Value : "") +
                (insecure ? "\n" + T["insecureHttpWarning"] : "");
            AutomationProperties.SetName(select, app.ConnectionName(connection) + (current ? " " + T["currentConnection"] : "") +
                (remote ? ", " + connection.Origin.Value : "") + (insecure ? ", " + T["insecureHttpWarning"] : ""));
            textUpdates.Add(() =>
            {
                select.ToolTip = app.ConnectionName(connection) + (remote ? "\n" + connection.Origin.Value : "") +
                    (insecure ? "\n" + T["insecureHttpWarning"] : "");
                AutomationProperties.SetName(select, app.ConnectionName(connection) + (current ? " " + T["currentConnection"] : "") +
                    (remote ? ", " + connection.Origin.Value : "") + (insecure ? ", " + T["insecureHttpWarning"] : ""));
            });
            body.Children.Add(row);
        }
    }

    private void UpdateInsecureWarning()
    {
        if (insecureWarning != null)
        {
            insecureWarning.Visibility = address.Text.TrimStart().StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    private void Edit(EngineConnection? connection)
    {
        if (busy || app.SettingsUnavailable || (connection is not null && connection.Kind == EngineConnectionKind.Local))
        {
            return;
        }
        editing = connection;
        isEditor = true;
        name.Text = connection?.Name ?? "";
        address.Text = connection?.Origin.Value ?? "https://";
        color.Items.Clear();
        foreach (var value in ConnectionColors.Names)
        {
            var rgb = ConnectionColors.ColorRef(value);
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new System.Windows.Controls.Border
            {
                Width = 18,
                Height = 18,
                Margin = new Thickness(0, 0, 8, 0),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)rgb, (byte)(rgb >> 8), (byte)(rgb >> 16)))
            });
            panel.Children.Add(new TextBlock { Text = T["color-" + value], VerticalAlignment = System.Windows.VerticalAlignment.Center });
            var item = new ComboBoxItem { Tag = value, Content = panel };
            AutomationProperties.SetName(item, T["color-" + value]);
            color.Items.Add(item);
            if (value == (connection?.Color ?? app.Store!.NextColor))
            {
                color.SelectedItem = item;
            }
        }
        Render();
        name.Focus();
    }

    /// <summary>
    /// While busy this closes the window, and the Closed handler then cancels the running
    /// operation; in the editor it returns to the list.
    /// </summary>
    private void Cancel()
    {
        if (busy)
        {
            Close();
        }
        else if (isEditor)
        {
            isEditor = false;
            editing = null;
            Render();
        }
        else
        {
            Close();
        }
    }

    /// <summary>
    /// The inputs are read before any await so that later typing cannot change what is saved.
    /// </summary>
    private async Task Submit()
    {
        if (app.Store is null)
        {
            return;
        }
        var store = app.Store;
        var previous = editing;
        var draftName = name.Text;
        var draftAddress = address.Text;
        var draftColor = (color.SelectedItem as ComboBoxItem)?.Tag as string;
        await Run(async token =>
        {
            // SaveAsync receives a check callback that performs a handshake against the proposed
            // connection, along with Run's token.
            var saved = await ConnectionEditor.SaveAsync(store, previous, draftName, draftAddress, async (proposed, cancellation) =>
            {
                using var handshake = new DesktopHandshakeClient();
                await handshake.CheckAsync(proposed, cancellation);
            }, token, draftColor);
            // The window may close during any await, so each continuation checks closed before
            // touching state.
            if (closed)
            {
                return;
            }
            app.NotifyStoreChanged();
            isEditor = false;
            editing = null;
            // An edited connection just returns to the list when Run re-renders; a new one is
            // connected at once, and the window closes on success.
            if (previous is null)
            {
                var failure = await main.ConnectAsync(saved, confirm: true);
                if (closed)
                {
                    return;
                }
                if (failure is null)
                {
                    Close();
                }
                else
                {
                    // The failure key travels to Run, which shows it after re-rendering.
                    throw new ConnectionAttemptException(failure);
                }
            }
        });
    }

    private async Task Connect(EngineConnection connection)
    {
        // Choosing the connection that is already current and has a connected page just closes the
        // dialog.
        if (connection.Id == main.Connection.Id && main.HasConnectedPage)
        {
            Close();
            return;
        }
        await Run(async _ =>
        {
            var failure = await main.ConnectAsync(connection, confirm: true);
            if (closed)
            {
                return;
            }
            if (failure is null)
            {
                Close();
            }
            else
            {
                throw new ConnectionAttemptException(failure);
            }
        });
    }

    /// <summary>
    /// Re-entry while busy is ignored. The token is cancelled after 110 seconds or by the Closed
    /// handler through operation; either way the failure key is "cancelled".
    /// </summary>
    private async Task Run(Func<CancellationToken, Task> action)
    {
        if (busy)
        {
            return;
        }
        busy = true;
        foreach (var control in controls)
        {
            control.IsEnabled = false;
        }
        Feedback("checking");
        string? failure = null;
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(110));
        try
        {
            operation = cancellation;
            await action(cancellation.Token);
        }
        catch (ConnectionAttemptException exception)
        {
            failure = exception.Key;
        }
        catch (OperationCanceledException)
        {
            failure = "cancelled";
        }
        catch (Exception exception)
        {
            failure = ErrorKey(exception);
        }
        finally
        {
            // operation is cleared here, before the using declaration disposes the source at the
            // end of the method.
            operation = null;
            busy = false;
            if (!closed)
            {
                needsReload = failure == "settingsError";
                // The re-render reflects mode changes made by the action, such as leaving the
                // editor after a save, and the failure message is applied after it so it is not
                // cleared.
                Render();
                if (failure is not null)
                {
                    Feedback(failure);
                }
            }
        }
    }

    /// <summary>
    /// Argument, invalid-operation and key-not-found errors count as bad input; I/O and access
    /// errors as a settings problem, which also brings up the reload button; anything else as
    /// "unavailable".
    /// </summary>
    private static string ErrorKey(Exception exception) =>
        exception is ArgumentException or InvalidOperationException or KeyNotFoundException
            ? "inputError"
            : exception is IOException or UnauthorizedAccessException ? "settingsError" : "unavailable";

    /// <summary>
    /// Synchronous store edits from the list. On failure the list is re-rendered before the
    /// feedback is set, because Render would clear it.
    /// </summary>
    private void Mutate(Action action)
    {
        if (busy || app.SettingsUnavailable)
        {
            return;
        }
        try
        {
            action();
            app.NotifyStoreChanged();
            Render();
        }
        catch (Exception exception)
        {
            var key = ErrorKey(exception);
            needsReload = key == "settingsError";
            Render();
            Feedback(key);
        }
    }

    /// <summary>
    /// Target ties the label to its control, so the label's access key moves focus there.
    /// </summary>
    private void Label(System.Windows.Controls.Panel panel, string key, System.Windows.Controls.Control target)
    {
        var label = new Label
        {
            Content = T[key],
            Target = target,
            Padding = new Thickness(0, 8, 0, 4)
        };
        textUpdates.Add(() => label.Content = T[key]);
        panel.Children.Add(label);
        panel.Children.Add(target);
    }

    private Button Add(System.Windows.Controls.Panel panel, string key, Action action, bool enabled = true)
    {
        var button = new Button { Content = T[key], IsEnabled = enabled };
        // Star and ellipsis buttons have their Content replaced after creation; the check keeps
        // retranslation from overwriting those symbols with text.
        textUpdates.Add(() => { if (button.Content is string content && content is not ("★" or "☆" or "…")) button.Content = T[key]; });
        AutomationProperties.SetAutomationId(button, "ConnectionAction-" + key);
        button.Click += (_, _) => action();
        panel.Children.Add(button);
        controls.Add(button);
        return button;
    }

    private Button AddAsync(System.Windows.Controls.Panel panel, string key, Func<Task> action, bool isDefault = false)
    {
        var button = new Button { Content = T[key], IsDefault = isDefault };
        // Retranslates only while Content is still a string; row buttons get a panel as content
        // and are left alone.
        textUpdates.Add(() => { if (button.Content is string) button.Content = T[key]; });
        AutomationProperties.SetAutomationId(button, "ConnectionAction-" + key);
        // Exceptions are caught inside the async handler so none escape it; errors thrown before
        // Run takes over are still shown as feedback unless the window has closed.
        button.Click += async (_, _) =>
        {
            try
            {
                if (!busy)
                {
                    await action();
                }
            }
            catch (Exception exception)
            {
                if (!closed)
                {
                    Feedback(ErrorKey(exception));
                }
            }
        };
        panel.Children.Add(button);
        controls.Add(button);
        return button;
    }

    /// <summary>
    /// Carries the localization key of a failed connection attempt to Run, which shows it unchanged
    /// instead of passing it through ErrorKey.
    /// </summary>
    private sealed class ConnectionAttemptException : Exception
    {
        public ConnectionAttemptException(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }
}
