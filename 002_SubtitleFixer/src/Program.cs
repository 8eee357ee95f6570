/*
 * A Windows Forms tool that joins neighbouring subtitle events in SRT and SUB files. MainForm
 * reads time and character limits from its text boxes, takes files from a picker, from drag and
 * drop or from the command line, and hands each path to SubtitleProcessor.ProcessFile. That method
 * parses the file into SubtitleEvent objects, runs a two-line join pass and then a 3/4-line pass,
 * and writes a _joined copy beside the file. Results and errors come back through a logging
 * callback into the form's rich text box. The window position is kept between runs in a small JSON
 * file through ConfigData.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Globalization;

namespace SubtitleFixer
{
    // ---------------------------------
    // AboutForm
    // ---------------------------------
    public class AboutForm : Form
    {
        /// <summary>
        /// Builds a fixed-size modal dialog by hand. Controls sit at absolute coordinates across
        /// the full 300 px client width, so each label is centred by its TextAlign rather than by
        /// layout.
        /// </summary>
        public AboutForm()
        {
            Text = "Относно";
            ClientSize = new Size(300, 320);
            BackColor = Color.FromArgb(240, 240, 240);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent;

            // Uses the executable's own associated icon; any failure is swallowed and the default
            // form icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var lbLic = new Label {
                Text = "Licence: Freeware!",
                Font = new Font("Arial", 12, FontStyle.Bold),
                ForeColor = Color.FromArgb(255, 127, 0),
                Size = new Size(300, 30),
                Location = new Point(0, 20),
                TextAlign = ContentAlignment.MiddleCenter
            };

            var lbCop = new Label {
                Text = "Copyright © 2026 | IxnoVia",
                Font = new Font("Arial", 10),
                ForeColor = Color.Blue,
                Size = new Size(300, 30),
                Location = new Point(0, 60),
                TextAlign = ContentAlignment.MiddleCenter
            };

            // A borderless read-only TextBox in the form's colour shows the address as text the
            // user can still select and copy, which a Label would not allow.
            var mailBox = new TextBox {
                Text = "contact@toolmaker.example",
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(240, 240, 240),
                ForeColor = Color.Blue,
                Font = new Font("Arial", 11),
                Size = new Size(300, 20),
                Location = new Point(0, 100),
                TextAlign = HorizontalAlignment.Center,
                TabStop = false
            };
            // Dropping focus as soon as the box is entered keeps a caret and selection highlight
            // from appearing in it.
            mailBox.Enter += (s, e) => this.ActiveControl = null;

            var cm = new ContextMenuStrip();
            var mi = new ToolStripMenuItem("Копирай имейл");
            // Copies the shown address to the clipboard; the empty check avoids Clipboard.SetText,
            // which throws on an empty string.
            mi.Click += (s, e) => {
                if (!string.IsNullOrEmpty(mailBox.Text)) Clipboard.SetText(mailBox.Text);
            };
            cm.Items.Add(mi);
            mailBox.ContextMenuStrip = cm;

            Controls.Add(lbLic);
            Controls.Add(lbCop);
            Controls.Add(mailBox);

            // Link rows sit 35 px apart, starting at y 140 below the address box.
            AddLnk("YouTube", "https://www.youtube.com/@ExampleChannel", 140);
            AddLnk("Почерпи шоколад", "https://www.paypal.com/paypalme/ExampleDonation", 175);
            AddLnk("Home Page", "https://homepage.example", 210);

            var btn = new Button {
                Text = "Затвори",
                Location = new Point(100, 260),
                Size = new Size(100, 35)
            };
            btn.Click += (s, e) => Close();
            Controls.Add(btn);
        }

        /// <summary>
        /// Adds a clickable, underlined label at height y that opens u through the shell, which for
        /// a web address is the default browser; a failed start is ignored so the dialog stays
        /// open.
        /// </summary>
        private void AddLnk(string t, string u, int y)
        {
            var lbl = new Label {
                Text = t,
                Location = new Point(0, y),
                Size = new Size(300, 25),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Blue,
                Font = new Font("Arial", 10, FontStyle.Bold | FontStyle.Underline),
                Cursor = Cursors.Hand
            };
            lbl.Click += (s, e) => { try { Process.Start(new ProcessStartInfo(u) { UseShellExecute = true }); } catch { } };
            Controls.Add(lbl);
        }
    }

    // ---------------------------------
    // MainForm
    // ---------------------------------
    public class MainForm : Form
    {
        /// <summary>
        /// Horizontal spacing for a label and its box in a row: 2 px from a label to its box, 8 px
        /// from a box to the next label.
        /// </summary>
        private const int LabelToBoxGap = 2;
        private const int BoxToNextGap = 8;
        private const int HeaderIndentPx = 6;

        /// <summary>
        /// Settings boxes that AutoProcessList reads on every run. Their text is the only store of
        /// these settings; none of them are saved with the window position.
        /// </summary>
        private TextBox limitEntry, shortLimitEntry, shortCharsEntry, markerEntry, wholeLineEntry, gapEntry;
        private TextBox threeFourMarkerEntry, threeFourCharsEntry;
        private RichTextBox logBox;

        /// <summary>
        /// Files chosen in the picker wait here until the process button is pressed, which runs
        /// them and then empties the list.
        /// </summary>
        private List<string> selectedFiles = new List<string>();
        /// <summary>
        /// Settings file in the user's roaming application data folder; it holds only the window
        /// position.
        /// </summary>
        private string configFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxnoVia_Joiner", "config.json");

        /// <summary>
        /// The UI is built first because LoadPosition checks the form's Size, which InitializeUI
        /// sets, against the screens.
        /// </summary>
        public MainForm(string[] args)
        {
            InitializeUI();
            
            // The settings folder is created up front so that SavePosition can write the file on
            // closing without creating the folder.
            if (!Directory.Exists(Path.GetDirectoryName(configFile))) Directory.CreateDirectory(Path.GetDirectoryName(configFile));
            LoadPosition();

            if (args != null && args.Length > 0)
            {
                // Command-line arguments are treated as file paths. They are processed when the
                // form loads, after the log box exists and the settings boxes hold their defaults,
                // so their progress shows in the log.
                this.Load += (s, e) => AutoProcessList(args.ToList());
            }
        }

        /// <summary>
        /// Builds five docked panels from top to bottom: the first settings row, the two action
        /// buttons, a status and title row, the second settings row, and the log, which fills the
        /// rest.
        /// </summary>
        private void InitializeUI()
        {
            Text = "IxnoVia's Subtitle Line Joiner v3.30";
            Size = new Size(670, 588);
            BackColor = Color.FromArgb(240, 240, 240);
            AllowDrop = true;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); ShowIcon = true; } catch { }

            var menu = new MenuStrip();
            var infoMenu = new ToolStripMenuItem("Инфо");
            // Opens the About dialog modally; a new dialog is built on each click.
            infoMenu.DropDownItems.Add(new ToolStripMenuItem("Относно", null, (s, e) => new AboutForm().ShowDialog()));
            menu.Items.Add(infoMenu);

            var p1 = new Panel { Dock = DockStyle.Top, Height = 45 };
            int x = 16;
            // Each CreateEntry call places its label and box at x and moves x on, so the row fills
            // from left to right; the last two arguments are the box width and its MaxLength.
            limitEntry = CreateEntry(p1, "Лимит (сек):", "5.1", ref x, 35, 3);
            shortLimitEntry = CreateEntry(p1, "Къси (сек):", "4.1", ref x, 35, 3);
            shortCharsEntry = CreateEntry(p1, "Знаци на Къси:", "35", ref x, 30, 2);
            markerEntry = CreateEntry(p1, "Маркер:", "J", ref x, 30, 3);
            wholeLineEntry = CreateEntry(p1, "Цял ред:", "JJ", ref x, 30, 3);

            // The side padding keeps the two 310 px buttons, docked left and right, 15 px from the
            // panel edges.
            var p2 = new Panel { Dock = DockStyle.Top, Height = 45, Padding = new Padding(15, 0, 15, 0) };
            var pickButton = new Button {
                Text = "📁 Избери файлове", BackColor = Color.FromArgb(65, 165, 238), ForeColor = Color.White,
                Font = new Font("Arial", 12, FontStyle.Bold), Width = 310, Dock = DockStyle.Left, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand
            };
            var processButton = new Button {
                Text = "🚀 Обработи", BackColor = Color.FromArgb(46, 204, 113), ForeColor = Color.White,
                Font = new Font("Arial", 12, FontStyle.Bold), Width = 310, Dock = DockStyle.Right, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand
            };
            pickButton.Click += (s, e) => PickFiles();
            processButton.Click += (s, e) => ProcessManual();
            p2.Controls.Add(pickButton);
            p2.Controls.Add(processButton);

            var p3 = new Panel { Dock = DockStyle.Top, Height = 45 };
            var statusLab = new Label {
                Text = "Статус: / Влачете файлове тук:", ForeColor = Color.FromArgb(65, 165, 238),
                Font = new Font("Arial", 13), Location = new Point(15, 12), AutoSize = true
            };
            var titleLab = new Label {
                Text = "SUBTITLE LINE JOINER", ForeColor = Color.FromArgb(255, 127, 0),
                Font = new Font("Arial", 21, FontStyle.Bold), Location = new Point(310, 2), AutoSize = true
            };
            p3.Controls.Add(statusLab);
            p3.Controls.Add(titleLab);

            var p4 = new Panel { Dock = DockStyle.Top, Height = 35 };
            int x4 = 15;
            var gapLabel = new Label { Text = "Пауза (сек):", Font = new Font("Arial", 11), Location = new Point(x4, 5), AutoSize = true };
            // Same running-x layout as CreateEntry, but this row is shorter, so labels sit at y 5
            // and boxes at y 2.
            x4 += gapLabel.PreferredWidth + LabelToBoxGap;
            gapEntry = new TextBox { Text = "0.5", Font = new Font("Arial", 11), Width = 35, Location = new Point(x4, 2), MaxLength = 3 };
            x4 += gapEntry.Width + BoxToNextGap;

            var threeFourMarkerLabel = new Label { Text = "3/4 реда:", Font = new Font("Arial", 11), Location = new Point(x4, 5), AutoSize = true };
            x4 += threeFourMarkerLabel.PreferredWidth + LabelToBoxGap;
            threeFourMarkerEntry = new TextBox { Text = "JJJ", Font = new Font("Arial", 11), Width = 40, Location = new Point(x4, 2), MaxLength = 3 };
            x4 += threeFourMarkerEntry.Width + BoxToNextGap;

            var threeFourCharsLabel = new Label { Text = "Знаци 3/4:", Font = new Font("Arial", 11), Location = new Point(x4, 5), AutoSize = true };
            x4 += threeFourCharsLabel.PreferredWidth + LabelToBoxGap;
            threeFourCharsEntry = new TextBox { Text = "45", Font = new Font("Arial", 11), Width = 30, Location = new Point(x4, 2), MaxLength = 2 };

            p4.Controls.Add(gapLabel); p4.Controls.Add(gapEntry);
            p4.Controls.Add(threeFourMarkerLabel); p4.Controls.Add(threeFourMarkerEntry);
            p4.Controls.Add(threeFourCharsLabel); p4.Controls.Add(threeFourCharsEntry);

            // Each seconds box gets its own starting text as the fallback that is restored when
            // the box is left empty.
            AttachSecondsTextBox(limitEntry, limitEntry.Text);
            AttachSecondsTextBox(shortLimitEntry, shortLimitEntry.Text);
            AttachSecondsTextBox(gapEntry, gapEntry.Text);
            // Character-count boxes are capped at 99, the same upper bound ParseIntClamped applies
            // when the values are read.
            AttachIntTextBox(shortCharsEntry, 99);
            AttachIntTextBox(threeFourCharsEntry, 99);

            logBox = new RichTextBox {
                Dock = DockStyle.Fill, BackColor = Color.FromArgb(28, 28, 28), ForeColor = Color.FromArgb(236, 240, 241),
                Font = new Font("Segoe UI", 10), BorderStyle = BorderStyle.None, AllowDrop = true
            };

            var p5 = new Panel { Dock = DockStyle.Fill, Padding = new Padding(15, 0, 15, 15) };
            p5.Controls.Add(logBox);
            
            // Docked controls are laid out from the last added to the first. Adding them in
            // reverse therefore puts the menu at the top, then p1 to p4 downwards, with p5 filling
            // the remaining space.
            Controls.Add(p5); Controls.Add(p4); Controls.Add(p3); Controls.Add(p2); Controls.Add(p1); Controls.Add(menu);

            // Only file drops are accepted; other dragged data gets no effect, so it cannot be
            // dropped.
            DragEventHandler dragEnterHandler = (s, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            // Dropped files are processed at once and bypass the selectedFiles list that the
            // picker uses.
            DragEventHandler dragDropHandler = (s, e) => {
                string[] fs = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (fs != null && fs.Length > 0) AutoProcessList(fs.ToList());
            };
            this.DragEnter += dragEnterHandler; this.DragDrop += dragDropHandler;
            // The log box covers most of the window and takes drops itself, so it needs the same
            // handlers as the form.
            logBox.DragEnter += dragEnterHandler; logBox.DragDrop += dragDropHandler;

            FormClosing += (s, e) => SavePosition();
        }

        /// <summary>
        /// Counts the window as visible when it overlaps some screen's working area by at least 50
        /// by 50 pixels, so a window left as a thin strip at a screen edge is treated as lost.
        /// </summary>
        private static bool IsWindowBoundsVisible(Rectangle bounds)
        {
            foreach (Screen s in Screen.AllScreens)
            {
                Rectangle inter = Rectangle.Intersect(bounds, s.WorkingArea);
                if (inter.Width >= 50 && inter.Height >= 50)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Centres size in the primary screen's working area. Each offset is clamped at 0, so a
        /// window larger than the area starts at its top-left corner. For a 1920 by 1040 area at
        /// the origin and a 670 by 588 window this gives (625, 226).
        /// </summary>
        private static Point GetCenteredLocation(Size size)
        {
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            return new Point(wa.Left + Math.Max(0, (wa.Width - size.Width) / 2), wa.Top + Math.Max(0, (wa.Height - size.Height) / 2));
        }

        /// <summary>
        /// Adds the label and the box to p at x, the label at y 15 and the box at y 12 so that
        /// their texts line up. x is then advanced by the label's preferred width, the box width w
        /// and both gaps; max becomes the box's MaxLength.
        /// </summary>
        private TextBox CreateEntry(Panel p, string label, string val, ref int x, int w, int max)
        {
            var l = new Label { Text = label, AutoSize = true, Location = new Point(x, 15), Font = new Font("Arial", 11) };
            p.Controls.Add(l);
            x += l.PreferredWidth + LabelToBoxGap;
            var t = new TextBox { Text = val, Width = w, Location = new Point(x, 12), Font = new Font("Arial", 11), MaxLength = max };
            p.Controls.Add(t);
            x += w + BoxToNextGap;
            return t;
        }

        /// <summary>
        /// Keeps a box to digits only. KeyPress blocks typed non-digits but lets control keys
        /// through, so pasted text is cleaned in TextChanged, which strips non-digits when the text
        /// does not parse and caps a parsed value at maxValue.
        /// </summary>
        private static void AttachIntTextBox(TextBox tb, int maxValue)
        {
            tb.KeyPress += (s, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };
            tb.TextChanged += (s, e) => {
                if (string.IsNullOrEmpty(tb.Text)) return;
                int v;
                if (!int.TryParse(tb.Text, out v))
                {
                    tb.Text = new string(tb.Text.Where(char.IsDigit).ToArray());
                    // Writing Text moves the caret to the start, so it is put back at the end.
                    tb.SelectionStart = tb.Text.Length;
                    return;
                }
                if (v > maxValue) { tb.Text = maxValue.ToString(); tb.SelectionStart = tb.Text.Length; }
            };
        }

        /// <summary>
        /// Keeps a seconds box to one integer digit and at most one decimal digit, so its values
        /// run from 0.0 to 9.9. KeyPress decides which keys may go in, TextChanged rewrites
        /// anything else through NormalizeSecondsText, and Leave completes a partial entry to the
        /// d.d form.
        /// </summary>
        private static void AttachSecondsTextBox(TextBox tb, string defaultValue)
        {
            tb.KeyPress += (s, e) =>
            {
                if (char.IsControl(e.KeyChar))
                    return;

                if (char.IsDigit(e.KeyChar))
                {
                    // The text as it would be once the selection is replaced, which is what the
                    // new digit has to fit into.
                    int selStart = tb.SelectionStart;
                    int selLen = tb.SelectionLength;
                    string cur = tb.Text ?? "";
                    string pending = cur;
                    if (selLen > 0)
                        pending = cur.Remove(selStart, selLen);

                    int sep = pending.IndexOfAny(new[] { '.', ',' });
                    bool hasSep = sep >= 0;

                    // A first digit typed into an empty box is written with a dot after it, so
                    // typing 5 gives 5. and the next digit becomes the decimal.
                    if (!hasSep && pending.Length == 0)
                    {
                        tb.Text = e.KeyChar + ".";
                        tb.SelectionStart = tb.Text.Length;
                        e.Handled = true;
                        return;
                    }

                    // With a separator present, a digit goes in only when the integer part is one
                    // digit and either no decimal digit is there yet or a selection is being
                    // replaced.
                    if (hasSep)
                    {
                        string intPart = pending.Substring(0, sep);
                        string afterSep = sep + 1 < pending.Length ? pending.Substring(sep + 1) : "";
                        // An empty integer part, as in .3 left after a selection is removed, is
                        // replaced outright by the digit and a dot.
                        if (intPart.Length == 0)
                        {
                            tb.Text = e.KeyChar + ".";
                            tb.SelectionStart = tb.Text.Length;
                            e.Handled = true;
                            return;
                        }
                        if (intPart.Length > 1)
                        {
                            e.Handled = true;
                            return;
                        }
                        if (afterSep.Length >= 1 && selLen == 0)
                        {
                            e.Handled = true;
                            return;
                        }
                        return;
                    }

                    // A digit typed into text that has no separator yet, such as 5, is blocked,
                    // because the integer part is already full.
                    e.Handled = true;
                    return;
                }

                // A dot or comma is allowed only after a single leading digit when no separator is
                // there yet; TextChanged then turns a comma into a dot.
                if (e.KeyChar == '.' || e.KeyChar == ',')
                {
                    string cur = tb.Text ?? "";
                    if (cur.Length == 0)
                    {
                        e.Handled = true;
                        return;
                    }
                    if (cur.IndexOfAny(new[] { '.', ',' }) >= 0)
                    {
                        e.Handled = true;
                        return;
                    }
                    if (!char.IsDigit(cur[0]))
                    {
                        e.Handled = true;
                        return;
                    }
                    if (cur.Length > 1)
                    {
                        e.Handled = true;
                        return;
                    }
                    return;
                }

                e.Handled = true;
            };
            // Catches pasted or otherwise odd text. The rewrite fires TextChanged again, and that
            // second pass finds the text already normal.
            tb.TextChanged += (s, e) => {
                if (string.IsNullOrEmpty(tb.Text)) return;
                string n = NormalizeSecondsText(tb.Text);
                if (n != tb.Text)
                {
                    tb.Text = n;
                    tb.SelectionStart = tb.Text.Length;
                }
            };
            // On leaving, an empty or unusable box takes the normalized default, or 0.0 if that is
            // empty too; 7 becomes 7.0, and 7. becomes 7.0.
            tb.Leave += (s, e) => {
                string n = NormalizeSecondsText(tb.Text);
                if (string.IsNullOrEmpty(n))
                {
                    string d = NormalizeSecondsText(defaultValue);
                    tb.Text = string.IsNullOrEmpty(d) ? "0.0" : d;
                    return;
                }
                if (n.Length == 1 && char.IsDigit(n[0]))
                {
                    tb.Text = n + ".0";
                    return;
                }
                if (n.EndsWith(".", StringComparison.Ordinal))
                {
                    tb.Text = n + "0";
                    return;
                }
                if (n.IndexOf('.') < 0)
                    tb.Text = n + ".0";
            };
        }

        /// <summary>
        /// Reduces text to its first digit and, if a dot or comma comes before any further digit,
        /// the first digit after that separator; the result always uses a dot. For example 5,37
        /// gives 5.3, x7 gives 7, 3. gives 3., and 12.5 gives 1 because the second digit ends the
        /// search. Text without digits gives an empty string.
        /// </summary>
        private static string NormalizeSecondsText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            string t = text.Trim();
            int firstDigit = -1;
            for (int i = 0; i < t.Length; i++)
            {
                if (char.IsDigit(t[i]))
                {
                    firstDigit = i;
                    break;
                }
            }

            if (firstDigit < 0)
                return "";

            char intDigit = t[firstDigit];
            int sep = -1;
            for (int i = firstDigit + 1; i < t.Length; i++)
            {
                if (t[i] == '.' || t[i] == ',')
                {
                    sep = i;
                    break;
                }

                if (char.IsDigit(t[i]))
                    break;
            }

            if (sep < 0)
                return intDigit.ToString();
            char decDigit = '\0';
            for (int i = sep + 1; i < t.Length; i++)
            {
                if (char.IsDigit(t[i]))
                {
                    decDigit = t[i];
                    break;
                }
            }

            if (decDigit == '\0')
                return intDigit + ".";
            return intDigit + "." + decDigit;
        }

        /// <summary>
        /// Parses an integer and returns fallback when the text does not parse, as with an empty
        /// box; other values are clamped into min..max.
        /// </summary>
        private static int ParseIntClamped(string text, int fallback, int min, int max)
        {
            int v;
            if (!int.TryParse(text, out v))
                return fallback;
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        /// <summary>
        /// Reads every setting once per batch, converts seconds to whole milliseconds (5.1 becomes
        /// 5100, 0.5 becomes 500), then processes each file in turn and sums the four counts that
        /// ProcessFile returns. Any exception, including one from parsing a setting, ends the rest
        /// of the batch and is logged as an error.
        /// </summary>
        private void AutoProcessList(List<string> files)
        {
            try
            {
                // The comma is changed to a dot so that the invariant-culture parse accepts either
                // separator.
                double lim = double.Parse(limitEntry.Text.Replace(',', '.'), CultureInfo.InvariantCulture);
                double shr = double.Parse(shortLimitEntry.Text.Replace(',', '.'), CultureInfo.InvariantCulture);
                double gap = double.Parse(gapEntry.Text.Replace(',', '.'), CultureInfo.InvariantCulture);

                int family = (int)Math.Round(lim * 1000.0);
                int shortThr = (int)Math.Round(shr * 1000.0);
                int pauseThr = (int)Math.Round(gap * 1000.0);
                // Empty character boxes fall back to the same values the boxes start with.
                int shortChars = ParseIntClamped(shortCharsEntry.Text, 35, 0, 99);
                int threeFourChars = ParseIntClamped(threeFourCharsEntry.Text, 45, 0, 99);

                LogPrint("Старт на обработка (" + files.Count + (files.Count == 1 ? " файл" : " файла") + ")", "info");
                int tot = 0, singles = 0, doubles = 0, threeFours = 0;
                foreach (string f in files)
                {
                    // Paths that are not existing files, directories included, are skipped without
                    // a log line.
                    if (!File.Exists(f)) continue;
                    var r = SubtitleProcessor.ProcessFile(f, family, shortThr, shortChars, markerEntry.Text, wholeLineEntry.Text, pauseThr, threeFourMarkerEntry.Text, threeFourChars, LogPrint);
                    tot += r.Item1;
                    singles += r.Item2;
                    doubles += r.Item3;
                    threeFours += r.Item4;
                }
                LogPrint("Общо обединени: " + tot + " (Единични: " + singles + " | Двойни: " + doubles + " | 3/4 реда: " + threeFours + ")", "info");
            }
            catch (Exception ex) { LogPrint("Грешка: " + ex.Message, "err"); }
        }

        /// <summary>
        /// Appends one line to the log and goes through Invoke when called from another thread than
        /// the UI thread. The tag picks the style: ok is lime and bold, err is bold, info is
        /// regular at 11 pt, and err and info share the same red. Any other tag gets 10 pt regular
        /// and leaves the colour unchanged.
        /// </summary>
        private void LogPrint(string t, string tag)
        {
            if (logBox.InvokeRequired)
            {
                logBox.Invoke(new Action(() => LogPrint(t, tag)));
                return;
            }
            
            // Moving the selection to the end first makes the colour and font apply to the text
            // appended next rather than to earlier lines.
            logBox.SelectionStart = logBox.TextLength;
            if (tag == "ok") logBox.SelectionColor = Color.Lime;
            else if (tag == "err" || tag == "info") logBox.SelectionColor = Color.FromArgb(255, 62, 62);
            
            if (tag == "ok" || tag == "err")
                logBox.SelectionFont = new Font("Segoe UI", 11, FontStyle.Bold);
            else if (tag == "info")
                logBox.SelectionFont = new Font("Segoe UI", 11, FontStyle.Regular);
            else
                logBox.SelectionFont = new Font("Segoe UI", 10, FontStyle.Regular);

            logBox.AppendText(t + Environment.NewLine);
            logBox.ScrollToCaret();
        }

        /// <summary>
        /// A new pick replaces any earlier selection rather than adding to it.
        /// </summary>
        private void PickFiles()
        {
            var fd = new OpenFileDialog { Multiselect = true, Filter = "Subtitle files|*.srt;*.sub|All files|*.*" };
            if (fd.ShowDialog() == DialogResult.OK)
            {
                selectedFiles = fd.FileNames.ToList();
                string msg = selectedFiles.Count == 1 ? "Избран: 1 файл" : "Избрани: " + selectedFiles.Count + " файла";
                LogPrint("--- " + msg + " ---", "info");
            }
        }

        /// <summary>
        /// Runs the picked files and empties the list, so pressing the button again without a new
        /// pick does nothing.
        /// </summary>
        private void ProcessManual()
        {
            if (selectedFiles.Count > 0) { AutoProcessList(selectedFiles); selectedFiles.Clear(); }
        }

        /// <summary>
        /// Restores the saved location only when it would still overlap a screen, and otherwise
        /// centres the window on the screen. An unreadable or malformed settings file is ignored,
        /// and the default start position stays. It runs from the constructor, before the form is
        /// shown, since StartPosition only takes effect when the form first appears.
        /// </summary>
        private void LoadPosition()
        {
            if (!File.Exists(configFile)) return;
            try
            {
                var js = new JavaScriptSerializer();
                var data = js.Deserialize<ConfigData>(File.ReadAllText(configFile));
                Point pos = new Point(data.x, data.y);
                Rectangle wanted = new Rectangle(pos, Size);
                if (IsWindowBoundsVisible(wanted))
                {
                    StartPosition = FormStartPosition.Manual;
                    Location = pos;
                }
                else
                    StartPosition = FormStartPosition.CenterScreen;
            }
            catch { }
        }

        /// <summary>
        /// Saves the normal-state location: RestoreBounds is used when the window is minimized or
        /// maximized, and a location that would not be visible is replaced by the centred one.
        /// Failures are ignored, so a write error does not stop the form from closing.
        /// </summary>
        private void SavePosition()
        {
            try
            {
                Rectangle b = WindowState == FormWindowState.Normal ? new Rectangle(Location, Size) : RestoreBounds;
                Point save = IsWindowBoundsVisible(b) ? b.Location : GetCenteredLocation(Size);
                var js = new JavaScriptSerializer();
                File.WriteAllText(configFile, js.Serialize(new ConfigData { x = save.X, y = save.Y }));
            }
            catch { }
        }
    }

    // ---------------------------------
    // SubtitleEvent
    // ---------------------------------
    public class SubtitleEvent
    {
        /// <summary>
        /// Start and End are in milliseconds for both formats.
        /// </summary>
        public long Start { get; set; }
        public long End { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// These flags are set on events produced by the base pass and by the 3/4 pass. They choose
        /// the marker written after the text, and they keep an event from being joined twice in the
        /// same pass.
        /// </summary>
        public bool BaseMerged { get; set; }
        public bool ThreeFourMerged { get; set; }
        
        /// <summary>
        /// Copies all five properties into a new event, so Join can change the copy without
        /// touching the original.
        /// </summary>
        public SubtitleEvent Clone()
        {
            return new SubtitleEvent 
            { 
                Start = this.Start, 
                End = this.End, 
                Text = this.Text,
                BaseMerged = this.BaseMerged,
                ThreeFourMerged = this.ThreeFourMerged
            };
        }
    }

    // ---------------------------------
    // SubtitleProcessor
    // ---------------------------------
    public static class SubtitleProcessor
    {
        /// <summary>
        /// Encoding used for files that are not valid UTF-8.
        /// </summary>
        private static readonly Encoding Win1251 = Encoding.GetEncoding(1251);
        /// <summary>
        /// Groups 1 to 4 are the start hours, minutes, seconds and fraction, and groups 5 to 8 are
        /// the end; the fraction may follow a comma or a dot.
        /// </summary>
        private static readonly Regex SrtTiming = new Regex(@"(\d+):(\d+):(\d+)[,.](\d+)\s*-->\s*(\d+):(\d+):(\d+)[,.](\d+)");
        /// <summary>
        /// A SUB line: start frame, end frame, then the text with | between its lines.
        /// </summary>
        private static readonly Regex SubLine = new Regex(@"^\{(\d+)\}\{(\d+)\}(.*)$");

        /// <summary>
        /// Joins neighbouring events of an SRT or SUB file and writes them to name_joined.ext beside
        /// it, in the encoding the file was read in. family, shortThr and pauseThr are milliseconds.
        /// Returns the total joins, then the whole-line, two-line and 3/4 joins.
        /// </summary>
        public static Tuple<int, int, int, int> ProcessFile(string path, int family, int shortThr, int shortChars, string marker, string wholeLine, int pauseThr, string threeFourMarker, int threeFourChars, Action<string, string> log)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext != ".srt" && ext != ".sub")
            {
                log("Неподдържан формат: " + Path.GetFileName(path), "err");
                return Tuple.Create(0, 0, 0, 0);
            }

            // Bytes that decode as strict UTF-8 are UTF-8, anything else Windows-1251.
            byte[] bytes = File.ReadAllBytes(path);
            Encoding enc = new UTF8Encoding(false, true);
            string content;
            try { content = enc.GetString(bytes); }
            catch (ArgumentException) { enc = Win1251; content = enc.GetString(bytes); }
            // A byte order mark is dropped so that the first line parses like the others.
            content = content.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace("\r", "\n");

            // In SUB text the lines are separated by |, in SRT text by a newline. sep is used for
            // line counts, two-line joins and 3/4 joins.
            bool isSub = ext == ".sub";
            string sep = isSub ? "|" : "\n";
            // Frame rate used when the file has no {1}{1} line.
            double fps = 23.976;
            var events = new List<SubtitleEvent>();
            if (isSub)
            {
                // The {1}{1} line carries the frame rate, with a dot or a comma, instead of text.
                Match fm = Regex.Match(content, @"^\{1\}\{1\}\s*(\d+(?:[.,]\d+)?)", RegexOptions.Multiline);
                if (fm.Success) fps = double.Parse(fm.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
                foreach (string line in content.Split('\n'))
                {
                    Match m = SubLine.Match(line.Trim());
                    // Lines that are not in the {start}{end}text form, and the {1}{1} frame-rate
                    // line, are not events.
                    if (!m.Success || (m.Groups[1].Value == "1" && m.Groups[2].Value == "1")) continue;
                    // Frames are turned into milliseconds, so the passes compare times the same
                    // way for both formats.
                    events.Add(new SubtitleEvent { Start = FramesToMs(m.Groups[1].Value, fps), End = FramesToMs(m.Groups[2].Value, fps), Text = m.Groups[3].Value });
                }
            }
            else
            {
                // Blocks are separated by a line that is empty or holds only whitespace.
                foreach (string block in Regex.Split(content, @"\n\s*\n"))
                {
                    // The timing line is found by its arrow, and every line after it is text.
                    var lines = block.Split('\n').Where(l => l.Trim().Length > 0).ToList();
                    int timeIdx = lines.FindIndex(l => l.Contains(" --> "));
                    Match m = timeIdx < 0 ? Match.Empty : SrtTiming.Match(lines[timeIdx]);
                    if (!m.Success) continue;
                    // The text keeps its lines joined by newlines; blank lines inside the block
                    // were dropped above.
                    events.Add(new SubtitleEvent { Start = SrtToMs(m, 1), End = SrtToMs(m, 5), Text = string.Join("\n", lines.Skip(timeIdx + 1)) });
                }
            }

            // Base pass: two one-line neighbours become one line when short enough, else two lines
            // within family. A joined event is not joined again in this pass.
            int singles = 0, doubles = 0, threeFours = 0;
            // After a join the list shrinks and the joined event stays at i, so the loop moves on
            // to the pair after it. Example with the defaults: a runs from 1000 to 2500 ms with
            // Hello, b from 2800 to 4000 with there. The gap of 300 is within 500, the span of
            // 3000 within 4100, and the 10 visible characters within 35, so they become the single
            // line Hello there. If b ended at 5600, the span of 4600 would fit only the 5100
            // family, giving two lines.
            for (int i = 0; i + 1 < events.Count; i++)
            {
                SubtitleEvent a = events[i], b = events[i + 1];
                // An overlap gives a negative gap, which always passes the pause check.
                if (LineCount(a, sep) != 1 || LineCount(b, sep) != 1 || a.BaseMerged || b.BaseMerged || b.Start - a.End > pauseThr) continue;
                long span = b.End - a.Start;
                // The whole-line case checks only shortThr, not family.
                bool whole = VisibleLength(a) + VisibleLength(b) <= shortChars && span <= shortThr;
                if (!whole && span > family) continue;
                Join(events, i, whole ? " " : sep).BaseMerged = true;
                if (whole) singles++; else doubles++;
            }

            // 3/4 pass: neighbours whose lines add up to 3 or 4 become one event over them.
            for (int i = 0; i + 1 < events.Count; i++)
            {
                SubtitleEvent a = events[i], b = events[i + 1];
                // A two-line event from the base pass next to a one-line event gives 3 lines, and
                // two two-line events give 4; a pair of single lines is left alone.
                int lines = LineCount(a, sep) + LineCount(b, sep);
                // The span must also fit within family, and the visible characters within
                // threeFourChars (45 by default); the pause check is the same as in the base pass.
                if (lines < 3 || lines > 4 || a.ThreeFourMerged || b.ThreeFourMerged || b.Start - a.End > pauseThr
                    || b.End - a.Start > family || VisibleLength(a) + VisibleLength(b) > threeFourChars) continue;
                // The texts are joined with the line separator, so the result keeps all its lines;
                // BaseMerged is carried over from the first event by Clone.
                Join(events, i, sep).ThreeFourMerged = true;
                threeFours++;
            }

            var sb = new StringBuilder();
            // The frame rate is written back as the first line with three decimals, for example
            // 23.976.
            if (isSub) sb.Append("{1}{1}" + fps.ToString("F3", CultureInfo.InvariantCulture) + "\r\n");
            for (int i = 0; i < events.Count; i++)
            {
                SubtitleEvent ev = events[i];
                string mark = "";
                // The 3/4 marker takes precedence. A base join gives wholeLine when it produced
                // one line and marker when it produced two; an empty marker adds nothing.
                if (ev.ThreeFourMerged) mark = threeFourMarker;
                else if (ev.BaseMerged) mark = LineCount(ev, sep) == 1 ? wholeLine : marker;
                string text = string.IsNullOrEmpty(mark) ? ev.Text : ev.Text + " " + mark;
                // Times go back to frames by rounding: 10010 ms at 23.976 fps is 239.99976,
                // written as frame 240, which is the frame that 10010 ms came from when read. SRT
                // blocks are renumbered from 1, separated by a blank line, with CRLF line ends.
                if (isSub)
                    sb.Append("{" + (long)Math.Round(ev.Start * fps / 1000.0) + "}{" + (long)Math.Round(ev.End * fps / 1000.0) + "}" + text + "\r\n");
                else
                    sb.Append((i > 0 ? "\r\n" : "") + (i + 1) + "\r\n" + MsToSrt(ev.Start) + " --> " + MsToSrt(ev.End) + "\r\n" + text.Replace("\n", "\r\n") + "\r\n");
            }

            // movie.srt is written as movie_joined.srt in the same folder, replacing any file of
            // that name.
            string outPath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "_joined" + Path.GetExtension(path));
            // Written back in the encoding it was read in; the UTF-8 one writes no BOM. An output
            // that cannot be written is logged and counts nothing, and the batch goes on.
            try { File.WriteAllText(outPath, sb.ToString(), enc); }
            catch (Exception ex)
            {
                log(Path.GetFileName(path) + ": " + ex.Message, "err");
                return Tuple.Create(0, 0, 0, 0);
            }
            log(Path.GetFileName(path) + " → " + Path.GetFileName(outPath) + ": Единични: " + singles + " | Двойни: " + doubles + " | 3/4 реда: " + threeFours, "ok");
            // The total is the sum of the three pass counts.
            return Tuple.Create(singles + doubles + threeFours, singles, doubles, threeFours);
        }

        /// <summary>
        /// Puts the event at i together with the next one: the first's clone, ending where the
        /// second ends, with the texts joined by sep.
        /// </summary>
        private static SubtitleEvent Join(List<SubtitleEvent> events, int i, string sep)
        {
            SubtitleEvent joined = events[i].Clone();
            joined.End = events[i + 1].End;
            joined.Text = events[i].Text + sep + events[i + 1].Text;
            // Replacing the entry at i and removing the one at i + 1 leaves every index before i
            // unchanged, which the forward loops in ProcessFile rely on.
            events[i] = joined;
            events.RemoveAt(i + 1);
            return joined;
        }

        /// <summary>
        /// Counts the pieces split on sep, so text without sep, empty text included, counts as 1.
        /// </summary>
        private static int LineCount(SubtitleEvent ev, string sep)
        {
            return ev.Text.Split(new[] { sep }, StringSplitOptions.None).Length;
        }

        /// <summary>
        /// For &lt;i&gt;Hi&lt;/i&gt;|there this gives 7; | is removed in both formats.
        /// </summary>
        private static int VisibleLength(SubtitleEvent ev)
        {
            // {..} and <..> tags and the line separators are not visible.
            return Regex.Replace(ev.Text, @"(\{[^}]+\}|<[^>]+>)", "").Replace("|", "").Replace("\n", "").Trim().Length;
        }

        private static long FramesToMs(string frames, double fps)
        {
            // Frame numbers are converted at the file's frame rate and rounded to whole
            // milliseconds; frame 240 at 23.976 fps is 10010 ms.
            return (long)Math.Round(long.Parse(frames) * 1000.0 / fps);
        }

        private static long SrtToMs(Match m, int g)
        {
            // The fraction is read as milliseconds, so ",5" is 500 and ",1234" is 123.
            string frac = (m.Groups[g + 3].Value + "00").Substring(0, 3);
            // For 01:02:03,500 this is (1 × 60 + 2) × 60 + 3 = 3723 seconds, giving 3723500 ms.
            return ((long.Parse(m.Groups[g].Value) * 60 + long.Parse(m.Groups[g + 1].Value)) * 60 + long.Parse(m.Groups[g + 2].Value)) * 1000 + long.Parse(frac);
        }

        private static string MsToSrt(long ms)
        {
            // Negative times are written as zero. 3723500 gives 01:02:03,500; hours past 99 take
            // more digits.
            if (ms < 0) ms = 0;
            return string.Format("{0:D2}:{1:D2}:{2:D2},{3:D3}", ms / 3600000, ms / 60000 % 60, ms / 1000 % 60, ms % 1000);
        }
    }

    // ---------------------------------
    // ConfigData
    // ---------------------------------
    public class ConfigData
    {
        /// <summary>
        /// The names match the JSON keys that SavePosition writes and LoadPosition reads through
        /// JavaScriptSerializer.
        /// </summary>
        public int x { get; set; }
        public int y { get; set; }
    }

    // ---------------------------------
    // Program
    // ---------------------------------
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment, among other things for drag and drop
        /// and the clipboard.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Visual styles and text rendering are set before the first form is created, as
            // Application requires.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Command-line arguments go to the form, which processes them as files once it loads.
            Application.Run(new MainForm(args));
        }
    }
}
