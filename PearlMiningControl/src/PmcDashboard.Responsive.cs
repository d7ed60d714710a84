/*
 * Extends the dashboard form with page layouts that follow the window size and DPI, and with the
 * QR, coin-send, game-discovery and mode-rename flows. The two Initialize methods find existing
 * controls by their text, column count or parent and store them in fields. The Layout methods then
 * place those controls in U()-scaled units, so each Initialize method must run before its Layout
 * method. The send methods share selectedFraction, selectedFee, feeRates and confirmedSpendable,
 * and each one ends in UpdateSendControls, which decides what can be pressed. QR text comes in
 * from a file or the camera and goes through ApplyQrRecipient; the receive address goes out as a
 * QR image through RefreshReceiveQr and ExportReceiveQr.
 */
using AForge.Video;
using AForge.Video.DirectShow;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using QRCoder;
using ZXing;

public partial class PmcDashboard : Form, IBelterelWindowFrame
{
    void RefreshDiscovery()
    {
        // Returns at once while there is no discovery process or it is still running, so repeated
        // calls do nothing until it exits. The finally block then disposes and clears it, so each
        // scan's results are read only once.
        if (discoveryProcess == null || !discoveryProcess.HasExited) return;
        try
        {
            var result = ReadJson(Path.Combine(root, "discovered-games.json"));
            // An empty Error value means the scan succeeded; a non-empty one is shown as is and
            // leaves the existing list untouched.
            var error = S(result, "Error");
            if (error != "")
            {
                gameMessage.Text = error;
                return;
            }
            // discoveredPaths is kept index-aligned with the list box items, so a selected row
            // index can be used to look up its path.
            discoveredLibraries.Items.Clear(); discoveredPaths.Clear();
            var libraries = result["Libraries"] as System.Collections.IEnumerable;
            foreach (var item in libraries)
            {
                var library = item as Dictionary<string,object>;
                // Entries that are not JSON objects are skipped, so the count reported below can
                // be smaller than the number of raw entries.
                if (library == null) continue;
                discoveredPaths.Add(S(library, "Path"));
                discoveredLibraries.Items.Add(S(library, "Launcher") + " · " + S(library, "Name") + " · " + S(library, "Path"));
            }
            gameMessage.Text = "Found " + discoveredPaths.Count + " locations. " + S(result, "Note");
        }
        catch (Exception ex) { gameMessage.Text = "Could not read scan results: " + ex.Message; }
        finally { discoveryProcess.Dispose(); discoveryProcess = null; }
    }
    void ImportQrImage()
    {
        using (var picker = new OpenFileDialog { Title = "Upload a Pearl QR", Filter = "QR images|*.png;*.jpg;*.jpeg;*.bmp;*.gif" })
        {
            if (picker.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // Files over 20,000,000 bytes are rejected before they are decoded. Like a missing
                // code or an unreadable image, this surfaces through the single message box below.
                if (new FileInfo(picker.FileName).Length > 20000000) throw new InvalidDataException("Use an image smaller than 20 MB.");
                using (var image = new Bitmap(picker.FileName))
                {
                    var scanned = PmcQrTools.Decode(image);
                    if (scanned == null) throw new InvalidDataException("No QR code found in this image.");
                    ApplyQrRecipient(scanned);
                }
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Upload QR"); }
        }
    }
    void ScanQrCamera()
    {
        // Only an OK result applies the camera payload; errors from parsing that payload are shown
        // rather than thrown.
        using (var scanner = new PmcCameraQrDialog())
            if (scanner.ShowDialog(this) == DialogResult.OK)
                try { ApplyQrRecipient(scanner.Payload); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Scan QR"); }
    }
    void ApplyQrRecipient(string text)
    {
        decimal? amount;
        // Parse returns the recipient text and may also yield an amount. The amount is capped at
        // the control's Maximum so the assignment stays in range; for example, 5000 with a Maximum
        // of 1000 becomes 1000.
        sendRecipient.Text = PmcQrTools.Parse(text, WalletNetworkName, out amount);
        if (amount.HasValue)
            sendAmount.Value = Math.Min(sendAmount.Maximum, amount.Value);
        // Runs after both fields change so the review button and caption reflect the new recipient
        // and amount.
        UpdateSendControls();
    }
    void ExportReceiveQr()
    {
        // With no valid address there is nothing to encode, so the save dialog is never shown.
        if (!ValidWatchAddress(receiveAddress.Text)) return;
        using (var save = new SaveFileDialog
        {
            Title = "Save receiving QR", Filter = "PNG image (*.png)|*.png",
            FileName = "Belterel-receive-QR.png", OverwritePrompt = true
        })
        {
            if (save.ShowDialog(this) != DialogResult.OK) return;
            // Uses the same generator and symbol image as the on-screen QR; the bitmap is disposed
            // once the PNG is written.
            using (var image = PmcQrTools.Generate(receiveAddress.Text, Path.Combine(root, "belterel-symbol.png")))
                image.Save(save.FileName, ImageFormat.Png);
        }
    }
    void BuildReceiveLayout()
    {
        var page = walletViews["Receive"];
        // The page's first control is the previous card, which is hidden later in this method
        // rather than removed.
        var oldCard = (Panel)page.Controls[0];
        var content = new Panel { Size = new Size(700, 470), BackColor = Paper };
        page.Controls.Add(content);

        receiveQr.SetBounds(230, 24, 240, 240);
        // Adding receiveQr here moves it out of its previous parent, since a control has only one
        // parent.
        content.Controls.Add(receiveQr);

        var labelCard = new PmcCard { Bounds = new Rectangle(10, 288, 680, 94) };
        content.Controls.Add(labelCard);
        var fullAddress = PageText(labelCard, "", 24, 14, 632, 66, 11);
        fullAddress.TextAlign = ContentAlignment.MiddleCenter;
        fullAddress.AccessibleName = "Your public receive address";
        // Mirrors the address into the centered label; run now and on each TextChanged so the
        // label never goes stale.
        Action update = delegate
        {
            fullAddress.Text = ValidWatchAddress(receiveAddress.Text)
                ? receiveAddress.Text : "No receiving address";
        };
        receiveAddress.TextChanged += delegate { update(); };
        update();

        var copy = WalletButton(content, "Copy address", 150, 402, 400, delegate
        {
            if (ValidWatchAddress(receiveAddress.Text)) Clipboard.SetText(receiveAddress.Text);
            else walletMessage.Text = "No receiving address available.";
        });
        // Created with wider bounds, then resized to sit left of the save button: 80 + 260 leaves
        // a 20-pixel gap before 360.
        copy.SetBounds(80, 402, 260, 52);
        var save = WalletButton(content, "Save QR as PNG", 360, 402, 260, delegate { ExportReceiveQr(); });
        save.Height = 52;

        oldCard.Visible = false;
        Action layout = delegate
        {
            // Centers the fixed 700x470 panel, clamped at 0 so it never goes off the top-left
            // edge. For example, a 900-wide page gives (900 - 700) / 2 = 100. The vertical
            // position is lifted by U(8).
            content.Left = Math.Max(0, (page.ClientSize.Width - content.Width) / 2);
            content.Top = Math.Max(0, (page.ClientSize.Height - content.Height) / 2 - U(8));
        };
        page.Resize += delegate { layout(); };
        layout();
    }
    void AddRenameProfile(Panel page, ComboBox picker)
    {
        var button = new PmcRenameButton
        {
            BackColor = Color.White, ForeColor = Green, AccessibleName = "Rename mining mode",
            Bounds = new Rectangle(picker.Right + 12, picker.Top - 3, 44, 42)
        };
        page.Controls.Add(button);
        // Reads the picker's selection at click time; -1, meaning no selection, is rejected by
        // RenameProfile's range check.
        button.Click += (s, e) => RenameProfile(picker.SelectedIndex);
    }
    void RenameProfile(int slot)
    {
        // Out-of-range slots, including -1, open no dialog.
        if (slot < 0 || slot >= profileStore.Profiles.Count) return;
        using (var dialog = new Form
        {
            Text = "Rename mode", ClientSize = new Size(470, 200), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            BackColor = Paper, Font = PmcTypography.Make(11, FontStyle.Regular)
        })
        {
            var entry = new TextBox { Text = profileStore.Profiles[slot].Name, MaxLength = 40, Bounds = new Rectangle(24, 30, 422, 44) };
            dialog.Controls.Add(entry);
            var save = Button("Save name", Green, Color.White);
            save.SetBounds(246, 125, 200, 46);
            var cancel = Button("Cancel", Color.White, Green);
            cancel.SetBounds(24, 125, 200, 46);
            // Cancel closes the dialog through its DialogResult. Save has no DialogResult, so
            // rejected input leaves the dialog open.
            cancel.DialogResult = DialogResult.Cancel;
            dialog.Controls.Add(save); dialog.Controls.Add(cancel);
            dialog.CancelButton = cancel; dialog.AcceptButton = save;
            save.Click += delegate
            {
                var replacement = entry.Text.Trim();
                // Empty text or any control character is ignored without a message, and the dialog
                // stays open.
                if (replacement.Length == 0) return;
                foreach (char ch in replacement) if (char.IsControl(ch)) return;
                // The previous name is kept so the in-memory profile can be restored if saving or
                // refreshing throws.
                var old = profileStore.Profiles[slot].Name;
                try
                {
                    profileStore.Profiles[slot].Name = replacement; SaveProfileFile();
                    // fillingProfile stays true only while the three pickers are rewritten, and
                    // the finally block resets it even on failure.
                    fillingProfile = true;
                    try
                    {
                        // All three pickers are updated at the same index, so each is expected to
                        // list profiles in the same order.
                        foreach (var picker in new[] { profileSlot, gameProfileSlot, overviewProfileSlot })
                        {
                            // The selection is reapplied after the item is replaced so each picker
                            // keeps showing the same entry.
                            var selected = picker.SelectedIndex;
                            picker.Items[slot] = replacement;
                            picker.SelectedIndex = selected;
                        }
                        if (profileSlot.SelectedIndex == slot) profileName.Text = replacement;
                    }
                    finally { fillingProfile = false; }
                    dialog.DialogResult = DialogResult.OK; dialog.Close();
                }
                catch
                {
                    profileStore.Profiles[slot].Name = old;
                    MessageBox.Show(dialog, "Could not save the mode name.", "Rename mode");
                }
            };
            PmcDpi.Dialog(dialog);
            PmcStyle.Apply(dialog);
            // Once the dialog is visible, the current name is focused and selected so typing
            // replaces it.
            dialog.Shown += delegate { entry.Focus(); entry.SelectAll(); };
            dialog.ShowDialog(this);
        }
    }
    protected override CreateParams CreateParams
    {
        get
        {
            // In Win32 terms, ExStyle adds WS_EX_COMPOSITED so the window and its children paint
            // double-buffered. Style removes WS_CAPTION and adds the system-menu, sizing-frame,
            // minimize and maximize bits, which gives a resizable window without the standard
            // title bar.
            var value = base.CreateParams; value.ExStyle |= 0x02000000;
            value.Style &= ~0x00C00000; value.Style |= 0x000F0000; return value;
        }
    }
    protected override void OnResizeEnd(EventArgs e)
    {
        base.OnResizeEnd(e);
        // Layout is recomputed once the drag ends. The whole tree is then invalidated and Update
        // paints it immediately rather than at the next idle message.
        RefreshSymmetry();
        this.Invalidate(true);
        this.Update();
    }
    // Overview expands with the window instead of leaving an uncolored void
    // below a fixed-height layout.
    void InitializeResponsiveOverview()
    {
        // Controls are matched by label or button text and by table column count: 2 columns is
        // actions, 4 is metrics, 3 is rewards. A later match overwrites an earlier one, and an
        // unmatched field stays null.
        var page = pages["Overview"];
        symmetryManaged.Add(page);
        foreach (Control control in page.Controls)
        {
            var label = control as Label;
            if (label != null && label.Text == "Your mining") responsiveOverviewTitle = label;
            var layout = control as TableLayoutPanel;
            if (layout != null)
            {
                if (layout.ColumnCount == 2) responsiveActions = layout;
                else if (layout.ColumnCount == 4) responsiveMetrics = layout;
                else if (layout.ColumnCount == 3) responsiveRewards = layout;
            }
            var button = control as Button;
            if (button != null && button.Text == "Apply mode") responsiveApply = button;
            if (button != null && button.Text == "Refresh") responsiveRefresh = button;
        }
    }
    void LayoutResponsiveOverview()
    {
        var page = pages["Overview"];
        // Skips layout until the initializer has found these controls; the other responsive fields
        // are assumed to be present.
        if (responsiveActions == null || responsiveApply == null) return;
        int width = page.ClientSize.Width;
        int height = page.ClientSize.Height;
        float dpiScale = PmcDpi.CurrentDpi / 96f;
        // Compares unscaled height against 620. For example, a 900-pixel page at 144 DPI is 900 /
        // 1.5 = 600 logical pixels, which is not roomy.
        int logicalHeight = (int)(height / dpiScale);
        bool roomy = logicalHeight >= 620;
        // Suspended outer to inner here and resumed inner to outer in finally, so the SetBounds
        // calls below produce one layout pass.
        page.SuspendLayout();
        responsiveActions.SuspendLayout();
        responsiveMetrics.SuspendLayout();
        responsiveRewards.SuspendLayout();
        try
        {
            int gap = U(roomy ? 14 : 9);
            int sideMargin = U(6);
            int panelWidth = Math.Max(U(100), width - 2 * sideMargin);
            int top = 0;
            // In compact mode the title is hidden and content starts at the top, with top left at
            // 0.
            responsiveOverviewTitle.Visible = roomy;
            responsiveOverviewTitle.TextAlign = ContentAlignment.MiddleCenter;
            if (roomy)
            {
                responsiveOverviewTitle.SetBounds(0, 0, width, U(40));
                top = U(50);
            }
            // Mode selection is centered and kept above the metrics.
            int modeWidth = Math.Min(U(300), Math.Max(U(150), width - U(242)));
            int applyWidth = U(174);
            int controlGap = U(18);
            // Centers the combo box, gap and Apply button together: at a width of 700 this gives
            // (700 - 300 - 174 - 18) / 2 = 104.
            int controlLeft = (width - modeWidth - applyWidth - controlGap) / 2;
            int controlTop = top + U(3);
            // Anchors are reset to Top|Left so WinForms does not shift these manually placed
            // controls again on resize.
            overviewProfileSlot.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            responsiveApply.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            overviewProfileSlot.SetBounds(controlLeft, controlTop, modeWidth, U(34));
            responsiveApply.SetBounds(controlLeft + modeWidth + controlGap, top, applyWidth, U(40));
            top += U(40) + gap;

            // Height left for the three panels after the header, U(108) and five gaps, floored at
            // U(178).
            int available = Math.Max(U(178), height - top - U(108) - 5 * gap);
            // Splits the space roughly 26/32/rest, each part clamped. With available = 400 (U as
            // identity), the parts are 82, 108 and 126. With 178, they are 46, 60 and 76, which
            // can total more than is available.
            int actionHeight = Math.Min(U(82), Math.Max(U(42), (int)(available * 0.26)));
            int metricHeight = Math.Min(U(108), Math.Max(U(60), (int)(available * 0.32)));
            int rewardHeight = Math.Min(U(126), Math.Max(U(76), available - actionHeight - metricHeight));

            responsiveActions.Anchor = responsiveMetrics.Anchor = responsiveRewards.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            responsiveActions.SetBounds(sideMargin, top, panelWidth, actionHeight);
            top += actionHeight + gap;
            responsiveMetrics.SetBounds(sideMargin, top, panelWidth, metricHeight);
            top += metricHeight + gap;
            poolHeading.SetBounds(0, top, width, U(28));
            poolHeading.TextAlign = ContentAlignment.MiddleCenter;
            top += U(28) + gap;
            responsiveRewards.SetBounds(sideMargin, top, panelWidth, rewardHeight);
            top += rewardHeight + gap;
            payoutProgress.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            payoutProgress.SetBounds(sideMargin, top, panelWidth, U(8));

            // The bottom buttons sit U(48) above the page bottom, but never closer than U(16)
            // below the progress bar.
            int actionTop = Math.Max(top + U(16), height - U(48));
            int secondaryWidth = U(220);
            int refreshWidth = U(126);
            int actionLeft = (width - secondaryWidth - refreshWidth - U(18)) / 2;
            moreDetailsButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            responsiveRefresh.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            responsiveRefresh.SetBounds(actionLeft + secondaryWidth + U(18), actionTop, refreshWidth, U(40));
            moreDetailsButton.SetBounds(actionLeft,
                actionTop, secondaryWidth, U(40));

            // Padding on each card inside the three tables shrinks vertically in compact mode.
            foreach (var layout in new[] { responsiveActions, responsiveMetrics, responsiveRewards })
            {
                foreach (Control child in layout.Controls)
                {
                    child.Margin = new Padding(U(6), 0, U(6), 0);
                    child.Padding = new Padding(U(12), U(roomy?12:5), U(12), U(roomy?12:5));
                    foreach (Control item in child.Controls)
                    {
                        var label = item as Label;
                        if (label == null) continue;
                        label.TextAlign = ContentAlignment.MiddleCenter;
                        DpiFont font;
                        // A label counts as compact text when its registered DPI font is under 15
                        // points; labels with no registered font use the larger heights.
                        bool compactText = dpiFonts.TryGetValue(label, out font) && font.Size < 15f;
                        // Top labels are 27 or 19 high for compact text and 40 or 28 otherwise,
                        // depending on roominess; bottom labels are always U(18).
                        if (label.Dock == DockStyle.Top) label.Height = U(compactText ? (roomy ? 27 : 19) : (roomy ? 40 : 28));
                        if (label.Dock == DockStyle.Bottom) label.Height = U(18);
                    }
                }
            }
            foreach (string key in new[] { "hash", "core", "power", "time" })
                FitMetricLabel(values[key]);
            // Missing pool value labels are skipped.
            foreach (var poolValue in poolValues)
                if (poolValue != null) FitMetricLabel(poolValue);
        }
        finally
        {
            responsiveRewards.ResumeLayout(true);
            responsiveMetrics.ResumeLayout(true);
            responsiveActions.ResumeLayout(true);
            page.ResumeLayout(true);
        }
        page.Invalidate(true);
    }
    void InitializeResponsivePrices()
    {
        // The card is found as the PmcCard holding currencyChoice; the Back button is whichever
        // button PageBack accepts.
        var page = pages["Prices & electricity"];
        symmetryManaged.Add(page);
        foreach (Control control in page.Controls)
        {
            if (control is PmcCard && control.Controls.Contains(currencyChoice))
                responsivePriceCard = (PmcCard)control;
            var button = control as Button;
            if (button != null)
            {
                if (button.Text == "Save preferences") priceSave = button;
                else if (PageBack(button)) priceBack = button;
            }
        }
        // Assumes the card was found above; the captions are located by their original text.
        foreach (Control item in responsivePriceCard.Controls)
        {
            var label = item as Label;
            if (label != null && label.Text == "Display currency") currencyCaption = label;
            if (label != null && label.Text.StartsWith("Measured whole-PC")) wattsCaption = label;
        }
        // Relabels after the lookup. The new watts text no longer starts with the searched prefix,
        // so this must follow the search.
        useMeasuredPower.Text = "Use whole-PC power";
        wattsCaption.Text = "Whole-PC power (watts)";
    }
    void LayoutResponsivePrices()
    {
        var page = pages["Prices & electricity"];
        int width = page.ClientSize.Width, height = page.ClientSize.Height;
        // The card is at most U(925) wide, otherwise the page width minus U(12).
        int cardWidth = Math.Min(U(925), width - U(12));
        int preferredCardHeight = U(320);
        // Height is min(U(320), page height - U(128)), then reduced by U(46) and floored at
        // U(220). A 600-high page (U as identity) gives 320 - 46 = 274.
        int cardHeight = Math.Min(preferredCardHeight,
            height - U(128));
        responsivePriceCard.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        responsivePriceCard.SetBounds((width - cardWidth) / 2, U(104),
            cardWidth, Math.Max(U(220), cardHeight - U(46)));
        LayoutPriceApi(cardWidth, height);
        int margin = U(18), fieldGap = U(20);
        // Two equal columns: a 925-wide card gives (925 - 36 - 20) / 2 = 434 each.
        int fieldWidth = (cardWidth - 2 * margin - fieldGap) / 2;
        currencyCaption.SetBounds(margin, U(12), fieldWidth, U(26));
        tariffCaption.SetBounds(margin + fieldWidth + fieldGap, U(12), fieldWidth, U(26));
        currencyChoice.SetBounds(margin, U(44), fieldWidth, U(34));
        Frame(electricityRate).SetBounds(margin + fieldWidth + fieldGap, U(40), fieldWidth, U(42));
        enableElectricity.SetBounds(margin, U(94), fieldWidth, U(34));
        useMeasuredPower.SetBounds(margin + fieldWidth + fieldGap, U(94), fieldWidth, U(34));
        wattsCaption.SetBounds(margin, U(138), cardWidth - 2 * margin, U(25));
        // The watts field is centered on its own row under a caption that spans the full width.
        Frame(measuredWatts).SetBounds((cardWidth - fieldWidth) / 2, U(170), fieldWidth, U(42));

        // Applies to every child of the card, including any that LayoutPriceApi placed, so none is
        // shifted by anchoring.
        foreach (Control child in responsivePriceCard.Controls)
        {
            child.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            var label = child as Label;
            if (label != null) label.TextAlign = ContentAlignment.MiddleCenter;
        }

        int saveWidth = U(230), backWidth = U(190), gap = U(18);
        var save = priceSave;
        var back = priceBack;
        save.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        int buttonsLeft = (width - saveWidth - backWidth - gap) / 2;
        int buttonsTop = height - U(50);
        save.SetBounds(buttonsLeft, buttonsTop, saveWidth, U(42));
        // The Back button is optional; without it, Save keeps the left position computed for the
        // pair.
        if (back != null)
        {
            back.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            back.SetBounds(buttonsLeft + saveWidth + gap, buttonsTop, backWidth, U(42));
        }
        // Feedback sits just above the button row, which starts at U(50) from the bottom.
        pricingFeedback.SetBounds(0, height - U(74), width, U(22));
        PmcDpi.ReflowFields(responsivePriceCard);
    }
    void LayoutPowerContent()
    {
        // Each card is reached through the parent of its first input's frame; only the display
        // card gets the toggle rows.
        var gpuCard = Frame(gpuLimit).Parent;
        LayoutPowerCard(gpuCard, new Control[] { gpuLimit, cpuLimit }, false);

        var displayCard = Frame(displayMinutes).Parent;
        LayoutPowerCard(displayCard, new Control[] { displayMinutes, sleepMinutes }, true);

        var safetyCard = Frame(pauseTemp).Parent;
        LayoutPowerCard(safetyCard,
            new Control[] { pauseTemp, resumeTemp, resumeDelay, priorityChoice }, false);
    }
    void LayoutPowerCard(Control card, Control[] inputs, bool toggles)
    {
        int width = card.Width, height = card.Height;
        int padding = U(14), gap = U(18);
        int columnWidth = (width - padding * 2 - gap) / 2;
        // The graphics card is recognized by its first input; only it gets sliders and a fixed row
        // stride.
        bool graphics = inputs[0] == gpuLimit;
        int top = U(10);
        if (toggles)
        {
            // Three toggle rows share the height left after U(84), each clamped to U(24)..U(34). A
            // 250-high card gives (250 - 84) / 3 = 55, which becomes 34.
            int rowHeight = Math.Min(U(34), Math.Max(U(24), (height - U(84)) / 3));
            foreach (CheckBox toggle in new[] { preventSleep, keepDisplay, disableSaver })
            {
                toggle.SetBounds(padding, top, width - padding * 2, rowHeight);
                top += rowHeight;
            }
            top += U(4);
        }
        var labels = new List<Label>();
        var sliders = new List<TrackBar>();
        foreach (Control child in card.Controls)
        {
            // Explanatory texts are excluded so that only field captions pair with inputs.
            if (child is Label && !child.Text.StartsWith("Adjust the sliders")
                && !child.Text.StartsWith("Your original"))
                labels.Add((Label)child);
            if (child is TrackBar)
                sliders.Add((TrackBar)child);
        }
        // Sorted by top, then left, so list order matches reading order, and label i pairs with
        // inputs[i].
        labels.Sort(delegate(Label a, Label b) {
            if (a.Top != b.Top) return a.Top.CompareTo(b.Top);
            return a.Left.CompareTo(b.Left);
        });
        int rowStride = graphics ? U(96)
            : Math.Max(U(58), (height - top - U(8)) / ((inputs.Length + 1) / 2));
        for (int index = 0; index < inputs.Length; index++)
        {
            // Even indexes go in the left column and odd ones in the right, two per row. An input
            // beyond the label count gets no caption.
            int left = padding + (index % 2) * (columnWidth + gap);
            int rowTop = top + (index / 2) * rowStride;
            if (index < labels.Count) labels[index].SetBounds(left, rowTop, columnWidth, U(22));
            var field = Frame(inputs[index]);
            field.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            field.SetBounds(left, rowTop + U(24), columnWidth, U(34));
            // Sliders sit under each field, U(62) below the row top, which is why graphics rows
            // use a U(96) stride.
            if (graphics && index < sliders.Count) sliders[index].SetBounds(left, rowTop + U(62), columnWidth, U(28));
        }
        PmcDpi.ReflowFields(card);
    }
    string SendPreferencePath
    {
        // The preference file lives under the selected wallet's folder, so each wallet keeps its
        // own saved amount.
        get { return Path.Combine(SelectedWalletRoot, "send-preferences.bin"); }
    }
    void ResetSendState()
    {
        // Clears every confirmed-balance value, so nothing can be sent until the wallet reports
        // again.
        confirmedSpendable = null; walletSynced = false; confirmedInputs = 1;
        selectedFraction = 0; sendAmount.Value = 0; sendRecipient.Clear();
        feeFetched = DateTime.MinValue; feeNetwork = "";
        // Three default fee rates; selectedFee must index into them.
        feeRates = new[] { 0.0001M, 0.00005M, 0.00001M };
        sendFee.Value = feeRates[selectedFee];
        UpdateSendControls();
    }
    void ChooseAmount(decimal fraction)
    {
        // The fraction is remembered so a fee change can recompute it. Without a confirmed
        // balance, only the fraction is stored.
        selectedFraction = fraction;
        if (confirmedSpendable.HasValue)
        {
            choosingAmount = true;
            try
            {
                // The amount is that fraction of the balance left after the fee reserve, capped at
                // the control's Maximum. choosingAmount is true only during this assignment.
                sendAmount.Value = Math.Min(sendAmount.Maximum,
                    PmcSendPreferences.Fraction(PmcSendPreferences.Spendable(
                        confirmedSpendable.Value, sendFee.Value, confirmedInputs), fraction));
            }
            finally { choosingAmount = false; }
        }
        UpdateSendControls();
    }
    void ChooseFee(int index)
    {
        selectedFee = index; sendFee.Value = feeRates[index];
        for (int row = 0; row < feeChoices.Count; row++)
        {
            feeChoices[row].BackColor = row == index ? Ink : Color.White;
            feeChoices[row].ForeColor = row == index ? Color.White : Green;
        }
        // Spendable depends on the fee, so a chosen fraction is recomputed at the new rate.
        if (selectedFraction > 0) ChooseAmount(selectedFraction);
        UpdateSendControls();
    }
    void UseCustomAmount(bool replace)
    {
        var saved = PmcSendPreferences.Load(SendPreferencePath);
        // A saved amount is applied directly unless replace is requested. Clearing
        // selectedFraction stops later fee changes from overwriting it.
        if (saved.HasValue && !replace)
        {
            selectedFraction = 0; sendAmount.Value = saved.Value;
            UpdateSendControls();
            return;
        }
        // The dialog opens on the saved amount, or the current one. The file is written only on
        // OK.
        using (var dialog = new PmcCustomAmountDialog(saved ?? sendAmount.Value))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            PmcSendPreferences.Save(SendPreferencePath, dialog.Value);
            selectedFraction = 0; sendAmount.Value = dialog.Value;
            UpdateSendControls();
        }
    }
    void UpdateSendControls()
    {
        // Returns until the send page exists, since reviewSend is null before then.
        if (reviewSend == null) return;
        bool running = wallet != null && wallet.Running;
        bool ready = running && walletSynced && confirmedSpendable.HasValue && !walletBusy;
        decimal spendable = confirmedSpendable.HasValue
            ? PmcSendPreferences.Spendable(confirmedSpendable.Value, sendFee.Value, confirmedInputs) : 0;
        foreach (Button shortcut in amountShortcuts) shortcut.Enabled = ready;
        openSendWallet.Enabled = !walletBusy;
        openSendWallet.Visible = !running;
        // Review requires a running, synced, idle wallet with a confirmed balance, an amount
        // greater than 0 that fits within spendable, and a valid trimmed recipient.
        reviewSend.Enabled = ready && sendAmount.Value > 0 && sendAmount.Value <= spendable && ValidWatchAddress(sendRecipient.Text.Trim());
        // Amounts use up to eight decimals with an invariant culture: 1.5 prints as "1.5".
        spendableCaption.Text = !running ? "Open your local wallet to load confirmed spendable funds."
            : !walletSynced ? "Waiting for wallet sync; watched balances cannot be spent."
            : "Spendable estimate: " + spendable.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture)
            + " PRL · fee reserve " + PmcSendPreferences.Reserve(sendFee.Value, confirmedInputs).ToString("0.########", System.Globalization.CultureInfo.InvariantCulture) + " PRL";
        if (ready && sendAmount.Value > spendable)
            spendableCaption.Text = "Amount exceeds spendable funds. Use MAX to leave room for the fee.";
        // Checked last so an unresolved earlier send overrides both the button state and every
        // caption above.
        if (running && wallet.HasPendingSend)
        {
            reviewSend.Enabled = false;
            spendableCaption.Text = "Earlier send unresolved. Check history before another payment.";
        }
    }
    /// <summary>
    /// async void, so every failure is caught here; the finally block refreshes the controls either
    /// way.
    /// </summary>
    async void RefreshSendFees()
    {
        try
        {
            var fees = await PmcFeeEstimator.RecommendAsync(new Uri(BlockbookRoot));
            feeFetched = DateTime.UtcNow;
            feeNetwork = WalletNetworkName;
            feeRates = fees.Rates;
            // An index past the three rates falls back to 1 through ChooseFee, which also repaints
            // the fee buttons.
            if (selectedFee > 2) { selectedFee = 1; ChooseFee(1); }
            else
            {
                sendFee.Value = feeRates[selectedFee];
                if (selectedFraction > 0) ChooseAmount(selectedFraction);
            }
            feeEstimateCaption.Text = fees.Estimated ? "About 45 minutes · live fee estimate unavailable" : "Network estimate: about 45 minutes";
            // The fallback warning is shown in a brown tone; a live estimate leaves walletMessage
            // as it was.
            if (fees.Estimated) { walletMessage.Text = fees.Warning; walletMessage.ForeColor = Color.FromArgb(125, 75, 12); }
        }
        catch (Exception ex) { walletMessage.Text = ex.Message; feeEstimateCaption.Text = "About 45 minutes · live fee estimate unavailable"; }
        finally { UpdateSendControls(); }
    }
    void RefreshReceiveQr()
    {
        receiveDisplay.Value = receiveAddress.Text;
        // The old image is detached before it is disposed, so the picture box never paints a
        // disposed bitmap. Disposal runs even if Generate throws, and an invalid address leaves
        // the box empty.
        var old = receiveQr.Image;
        receiveQr.Image = null;
        try
        {
            if (ValidWatchAddress(receiveAddress.Text))
                receiveQr.Image = PmcQrTools.Generate(receiveAddress.Text,
                    Path.Combine(root, "belterel-symbol.png"));
        }
        finally { if (old != null) old.Dispose(); }
    }
}
