/*
 * Reads .srt and .sub subtitle files, removes a leading dialogue dash from each entry's first
 * line, lengthens short display times according to character count, and writes fixed copies next
 * to the input. Files reach SubtitleProcessor.HandleFile through MainForm.ProcessFiles, which is
 * fed by the open dialog, by files dropped on the info box, or by command-line arguments once the
 * main window is shown. HandleFile decodes the bytes and parses entries into FixerSubtitleItem
 * objects with times in milliseconds. It then adjusts each end time against the next entry in file
 * order and writes the result back in the input's format. Per-file counts of removed dashes and
 * lengthened entries are summed and shown in a StatsForm dialog, while a dark menu renderer, an
 * about box and a saved window position handle the presentation.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SubtitleFixer {
    // Конструктор на Form - размери, цветове и настройка на прозореца
    public class AboutForm : Form {
        public AboutForm() {
            this.Text = "Относно"; this.ClientSize = new Size(300, 320); this.BackColor = Color.FromArgb(240, 240, 240);
            this.FormBorderStyle = FormBorderStyle.FixedDialog; this.MaximizeBox = false; 
            this.StartPosition = FormStartPosition.CenterParent;
            
            // Uses the icon associated with the running executable; if extraction throws, the
            // exception is swallowed and the form keeps its default icon.
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

            Label title = new Label { 
                Text = "Licence: Freeware!", 
                Font = new Font("Arial", 12, FontStyle.Bold), 
                ForeColor = Color.FromArgb(255, 127, 0), 
                Size = new Size(300, 30), 
                Location = new Point(0, 20), 
                TextAlign = ContentAlignment.MiddleCenter 
            };
            
            Label copy = new Label { 
                Text = "Copyright © 2026 | IxnoVia", 
                Font = new Font("Arial", 10), 
                ForeColor = Color.Blue, 
                Size = new Size(300, 30), 
                Location = new Point(0, 60), 
                TextAlign = ContentAlignment.MiddleCenter 
            };
            
            // A borderless read-only TextBox in the form's background color looks like a label,
            // and its context menu below offers copying.
            TextBox mail = new TextBox { 
                Text = "contact@mail.example",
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
            
            // Clearing ActiveControl as soon as the box is entered moves focus away, so no caret
            // is left blinking in the read-only text.
            mail.Enter += (s, e) => { this.ActiveControl = null; };
            ContextMenuStrip mailMenu = new ContextMenuStrip();
            ToolStripMenuItem miCopyMail = new ToolStripMenuItem("Копирай имейл");
            // The empty check matters because Clipboard.SetText throws on an empty or null string.
            miCopyMail.Click += (s, e) => { if (!string.IsNullOrEmpty(mail.Text)) Clipboard.SetText(mail.Text); };
            mailMenu.Items.Add(miCopyMail);
            mail.ContextMenuStrip = mailMenu;

            this.Controls.Add(title); 
            this.Controls.Add(copy); 
            this.Controls.Add(mail);
            
            // The y values 140, 175 and 210 space the links 35 pixels apart on 25-pixel-high
            // labels, above the close button at 260.
            AddLnk("YouTube", "https://www.youtube.com/@ExampleChannel", 140);
            AddLnk("Почерпи шоколад", "https://www.paypal.com/paypalme/ExampleDonor", 175);
            AddLnk("Home Page", "https://homepage.example", 210);
            
            Button btnOk = new Button { 
                Text = "Затвори", 
                Location = new Point(100, 260), 
                Size = new Size(100, 35) 
            };
            btnOk.Click += (s, e) => this.Close(); 
            this.Controls.Add(btnOk);
        }
        
        /// <summary>
        /// Adds a full-width, underlined label at height y that acts as a hyperlink. A click passes
        /// u to the shell with UseShellExecute, so the system's default handler opens it, and any
        /// failure to start it is ignored without a message.
        /// </summary>
        private void AddLnk(string t, string u, int y) {
            Label l = new Label { 
                Text = t, 
                Location = new Point(0, y), 
                Size = new Size(300, 25), 
                TextAlign = ContentAlignment.MiddleCenter, 
                ForeColor = Color.Blue, 
                Font = new Font("Arial", 10, FontStyle.Bold | FontStyle.Underline), 
                Cursor = Cursors.Hand 
            };
            l.Click += (s, e) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u) { UseShellExecute = true }); } catch {} };
            this.Controls.Add(l);
        }
    }

    /// <summary>
    /// Paints menus flat in three colors supplied by the caller instead of the professional
    /// renderer's gradients; MainForm uses it for its dark menu bar and drop-down.
    /// </summary>
    public class DarkMenuRenderer : ToolStripProfessionalRenderer {
        private readonly Color backColor;
        private readonly Color selectionColor;
        private readonly Color textColor;

        public DarkMenuRenderer(Color backColor, Color selectionColor, Color textColor)
            : base(new ProfessionalColorTable()) {
            this.backColor = backColor;
            this.selectionColor = selectionColor;
            this.textColor = textColor;
        }

        /// <summary>
        /// Fills the whole strip, meaning the menu bar and each drop-down, with the background
        /// color.
        /// </summary>
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) {
            using (var b = new SolidBrush(backColor)) {
                e.Graphics.FillRectangle(b, e.AffectedBounds);
            }
        }

        /// <summary>
        /// Highlights an item while it is hovered, and a top-level item while it is pressed with
        /// its drop-down open, so the open menu's header stays marked as the pointer moves into the
        /// list. The rectangle is in item coordinates, which is why it starts at Point.Empty.
        /// </summary>
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
            var rect = new Rectangle(Point.Empty, e.Item.Size);
            bool drawSelection = e.Item.Selected ||
                                 (e.Item is ToolStripMenuItem menuItem &&
                                  menuItem.DropDown.Visible &&
                                  menuItem.Pressed);

            using (var b = new SolidBrush(drawSelection ? selectionColor : backColor)) {
                e.Graphics.FillRectangle(b, rect);
            }
        }

        /// <summary>
        /// Changes only the color and lets the base class draw the text, so font and alignment
        /// follow the base renderer.
        /// </summary>
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
            e.TextColor = textColor;
            base.OnRenderItemText(e);
        }

        /// <summary>
        /// Draws a one-pixel line across the middle of the separator item, inset 6 pixels from each
        /// side, in the selection color so it shows against the background.
        /// </summary>
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) {
            var rect = new Rectangle(0, 0, e.Item.Width, e.Item.Height);
            using (var p = new Pen(selectionColor)) {
                int y = rect.Height / 2;
                e.Graphics.DrawLine(p, rect.Left + 6, y, rect.Right - 6, y);
            }
        }

        /// <summary>
        /// Paints the image column on the left of drop-downs in the background color; otherwise
        /// that column would keep the professional renderer's gradient.
        /// </summary>
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) {
            using (var b = new SolidBrush(backColor)) {
                e.Graphics.FillRectangle(b, e.AffectedBounds);
            }
        }

        /// <summary>
        /// Draws the border in the background color so the strip looks borderless; the -1 keeps the
        /// rectangle inside the strip's last pixel row and column.
        /// </summary>
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
            using (var p = new Pen(backColor)) {
                e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
            }
        }
    }

    /// <summary>
    /// Main window that lays out the title, the info box that accepts dropped files, the choose
    /// button and a status line, and hands the chosen files to the processor.
    /// </summary>
    public class MainForm : Form {
        private Label statusLabel;
        /// <summary>
        /// Position file under the user's roaming application data folder. It holds one line of the
        /// form WxH+X+Y, which is written when the window closes and read in the constructor.
        /// </summary>
        private string posFile = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
    "IxnoVia_Fixer", 
    "window_pos.ini"
);

        /// <summary>
        /// The window has a fixed size and cannot be maximized. LoadPosition runs last, so a stored
        /// location replaces the default placement before the window is first shown.
        /// </summary>
        public MainForm() {
            this.Text = "IxnoVia's Super Subtitle Fixer v3.21"; this.ClientSize = new Size(600, 400); 
            this.BackColor = Color.FromArgb(36, 36, 36); this.FormBorderStyle = FormBorderStyle.FixedSingle; 
            this.MaximizeBox = false;
            
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

            SetupMenu(); 
            SetupUI(); 
            LoadPosition();
        }

        /// <summary>
        /// Builds the menu bar with a single Info menu drawn by the dark renderer; the About item
        /// opens AboutForm modally and disposes it when the dialog closes. Setting MainMenuStrip in
        /// addition to adding the strip to Controls marks it as the form's main menu.
        /// </summary>
        private void SetupMenu() {
            Color bgColor = Color.FromArgb(36, 36, 36);
            Color textColor = Color.FromArgb(57, 255, 20);
            Color selectionColor = Color.FromArgb(55, 55, 55);
            
            MenuStrip ms = new MenuStrip { BackColor = bgColor };
            ms.Renderer = new DarkMenuRenderer(bgColor, selectionColor, textColor);
            
            ToolStripMenuItem infoMenu = new ToolStripMenuItem("Инфо") { ForeColor = textColor };
            ToolStripMenuItem aboutItem = new ToolStripMenuItem("Относно", null, (s, e) => { using (var aboutForm = new AboutForm()) aboutForm.ShowDialog(); });
            
            infoMenu.DropDown.BackColor = bgColor; infoMenu.DropDown.ForeColor = textColor;
            aboutItem.BackColor = bgColor; aboutItem.ForeColor = textColor;
            
            infoMenu.DropDownItems.Add(aboutItem); ms.Items.Add(infoMenu); MainMenuStrip = ms; 
            this.Controls.Add(ms);
        }

        private void SetupUI() {
            Label t = new Label { 
                Text = "SUPER SUBTITLE FIXER", 
                Font = new Font("Arial", 18, FontStyle.Bold), 
                ForeColor = Color.FromArgb(255, 127, 0), 
                Size = new Size(600, 50), 
                Location = new Point(0, 10), 
                TextAlign = ContentAlignment.MiddleCenter 
            };
            this.Controls.Add(t);
            
            // Read-only info box that also serves as the drop target; AllowDrop enables the
            // DragEnter and DragDrop handlers below.
            RichTextBox txtInfo = new RichTextBox { 
                Size = new Size(500, 150), 
                Location = new Point(50, 70), 
                Font = new Font("Arial", 11), 
                BackColor = Color.FromArgb(30, 30, 30), 
                ForeColor = Color.White, 
                ReadOnly = true, 
                BorderStyle = BorderStyle.None, 
                TabStop = false, 
                AllowDrop = true 
            };
            
            // Shows the copy effect only for file drops. Any other data keeps the no-drop effect,
            // so DragDrop is not raised for it.
            txtInfo.DragEnter += (s, e) => {
                if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
            };
            
            // Keeps files that exist and end in .srt or .sub, compared without regard to case.
            // Folders, other file types and paths that throw are skipped one at a time, and
            // nothing runs when no file remains.
            txtInfo.DragDrop += (s, e) => {
                if (e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
                string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files == null || files.Length == 0) return;

                var validFiles = new List<string>();
                foreach (string f in files) {
                    try {
                        if (!File.Exists(f)) continue;
                        string ext = Path.GetExtension(f).ToLowerInvariant();
                        if (ext == ".srt" || ext == ".sub") {
                            validFiles.Add(f);
                        }
                    } catch {}
                }

                if (validFiles.Count > 0) {
                    ProcessFiles(validFiles.ToArray());
                }
            };
            
            // The durations, the 3500 ms limit and the 150 ms gap quoted here are the same numbers
            // HandleFile uses, but this text does not read them from there, so changing one does
            // not change the other.
            txtInfo.Text = "ИНФО: Програмата автоматично оправя времетраенето,\nспоред броя на символите, и премахва излишните тирета\nв началото на диалога.\n\nПравила: 2.1с / 3.1с / 3.8с / 5.1с / 6.1с\n" +
                           "Лимит слепване: 3.5 сек | Дистанция: 150 ms\n" +
                           "Формати: SUB / SRT";
            this.Controls.Add(txtInfo);
            
            Color btnBgColor = Color.FromArgb(65, 165, 238);
            Color btnHoverColor = Color.FromArgb(53, 135, 195);
            Color btnPressColor = Color.FromArgb(47, 119, 171);
            
            // Flat style with a zero border, plus hover and press colors set through
            // FlatAppearance, gives the button its custom look; UseVisualStyleBackColor set to
            // false lets BackColor take effect.
            Button btnMain = new Button { 
                Text = "📁 ИЗБЕРИ СУБТИТРИ", 
                Size = new Size(210, 48), 
                Location = new Point(195, 270), 
                Font = new Font("Arial", 12, FontStyle.Bold), 
                BackColor = btnBgColor, 
                ForeColor = Color.White, 
                Cursor = Cursors.Hand, 
                TabStop = false, 
                FlatStyle = FlatStyle.Flat, 
                UseVisualStyleBackColor = false 
            };
            
            btnMain.FlatAppearance.BorderSize = 0; 
            btnMain.FlatAppearance.BorderColor = this.BackColor;
            btnMain.FlatAppearance.MouseOverBackColor = btnHoverColor; 
            btnMain.FlatAppearance.MouseDownBackColor = btnPressColor;
            btnMain.Click += (s, e) => FixIt();
            this.Controls.Add(btnMain);
            
            // statusLabel is the only control kept in a field, because ProcessFiles updates it
            // after each batch.
            statusLabel = new Label { 
                Text = "Готов за работа", 
                Font = new Font("Arial", 15, FontStyle.Bold), 
                ForeColor = Color.FromArgb(57, 255, 20), 
                Size = new Size(600, 40), 
                Location = new Point(0, 340), 
                TextAlign = ContentAlignment.MiddleCenter 
            };
            this.Controls.Add(statusLabel);
        }

        /// <summary>
        /// Runs HandleFile on each path in turn and sums the counts of the files it handled. The
        /// summary dialog opens only when at least one file succeeded, as a modal dialog owned by
        /// this window; when none succeeded, nothing is shown and the status line keeps its old
        /// text.
        /// </summary>
        public void ProcessFiles(string[] files) {
            int sumDashes = 0, sumExt = 0, count = 0;
            foreach (string file in files) {
                FixerProcessResult res = SubtitleProcessor.HandleFile(file);
                // A null result means the file was missing, unreadable or could not be written, so it
                // is not counted.
                if (res != null) {
                    sumDashes += res.DashesRemoved; 
                    sumExt += res.ExtendedCount; 
                    count++;
                }
            }
            
            if (count > 0) { 
                // Chooses singular or plural wording; count is at least 1 here, so the singular
                // branch means exactly one file.
                string f = (count > 1) ? $"{count} файла" : $"1 файл";
                string h = (count > 1) ? "обработени" : "обработен";
                
                using (StatsForm sForm = new StatsForm($"ОПРАВЕНИ: {f}\n\n✂️ Тирета: {sumDashes}\n⏱️ Удължени реда: {sumExt}", this.Icon)) {
                    sForm.ShowDialog(this);
                }
                statusLabel.Text = "Последно: " + f + " " + h; 
            }
        }

        /// <summary>
        /// Lets the user pick several .srt or .sub files; cancelling the dialog processes nothing.
        /// </summary>
        private void FixIt() { 
            using (OpenFileDialog o = new OpenFileDialog { Filter = "Subtitles|*.srt;*.sub", Multiselect = true }) {
                if (o.ShowDialog() == DialogResult.OK) {
                    ProcessFiles(o.FileNames);
                }
            }
        }

        /// <summary>
        /// Reads the WxH+X+Y line written by OnFormClosing and uses only the X and Y parts.
        /// Example: 600x400+120+-8 splits into three parts and places the window at (120, -8). Text
        /// that splits into another number of parts is ignored, and a number that does not parse
        /// throws inside the try, so the default placement stays.
        /// </summary>
        private void LoadPosition() {
            try {
                if (File.Exists(posFile)) {
                    string[] p = File.ReadAllText(posFile).Split('+');
                    if (p.Length == 3) { 
                        StartPosition = FormStartPosition.Manual; 
                        Location = new Point(int.Parse(p[1]), int.Parse(p[2])); 
                    }
                }
            } catch {}
        }

        /// <summary>
        /// Saves the position before the base handler runs, and any I/O failure is swallowed so
        /// that closing never stops because of it. CreateDirectory is needed on the first run
        /// because WriteAllText does not create missing folders.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) {
            try {
                string dir = Path.GetDirectoryName(posFile);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // The size part is fixed text and is ignored on load. While minimised, Location is
                // not the window's place on screen, so the place it is restored to is saved.
                Point pos = WindowState == FormWindowState.Minimized ? RestoreBounds.Location : Location;
                File.WriteAllText(posFile, $"600x400+{pos.X}+{pos.Y}");
            } catch {}
            base.OnFormClosing(e);
        }
    }

    /// <summary>
    /// Small modal summary dialog showing a drawn icon, the message passed in, and an OK button on
    /// a strip docked at the bottom.
    /// </summary>
    public class StatsForm : Form {
        public StatsForm(string message, Icon appIcon) {
            this.Text = "Статистика"; 
            this.Size = new Size(280, 170);
            this.BackColor = Color.White;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            
            // A null icon leaves the form's default icon in place.
            if (appIcon != null) {
                this.Icon = appIcon; 
            }

            PictureBox pbIcon = new PictureBox { 
                Location = new Point(15, 10), 
                Size = new Size(36, 36) 
            };
            
            // Draws the icon at run time: a 32-pixel blue circle inset 2 pixels in a 36-pixel
            // bitmap, with a white exclamation mark at a fixed offset.
            Bitmap bmp = new Bitmap(36, 36);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (Brush b = new SolidBrush(Color.FromArgb(65, 165, 238))) {
                    g.FillEllipse(b, 2, 2, 32, 32);
                }
                using (Font f = new Font("Arial", 18, FontStyle.Bold)) {
                    g.DrawString("!", f, Brushes.White, new PointF(10f, 3f));
                }
            }
            pbIcon.Image = bmp;
            
            Label lblText = new Label { 
                Text = message, 
                Location = new Point(65, 3), 
                Size = new Size(190, 75), 
                Font = new Font("Segoe UI", 9f), 
                TextAlign = ContentAlignment.MiddleLeft, 
                ForeColor = Color.Black 
            };
            
            Panel pnlButtons = new Panel { 
                BackColor = Color.FromArgb(240, 240, 240), 
                Dock = DockStyle.Bottom, 
                Height = 42 
            };
            
            // Because DialogResult is set, clicking the button closes the modal dialog, and
            // AcceptButton below lets Enter do the same.
            Button btnOk = new Button { 
                Text = "OK", 
                DialogResult = DialogResult.OK, 
                Size = new Size(75, 24), 
                Location = new Point(180, 9), 
                UseVisualStyleBackColor = true 
            };
            
            pnlButtons.Controls.Add(btnOk);

            this.Controls.Add(pbIcon);
            this.Controls.Add(lblText);
            this.Controls.Add(pnlButtons);
            this.AcceptButton = btnOk;
        }
    }

    /// <summary>
    /// Entry point that declares DPI awareness where it is available and then runs MainForm.
    /// </summary>
    static class Program {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main(string[] args) {
            // SetProcessDPIAware exists only on Windows NT from Vista (major version 6) onward;
            // elsewhere, as under Mono on Linux, the version is the kernel's and there is no user32.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6) {
                // Declaring the process DPI-aware stops Windows from scaling the fixed pixel
                // layouts as a bitmap; the call comes before the first form is created, so every
                // window gets it.
                SetProcessDPIAware();
            }
            Application.EnableVisualStyles(); 
            Application.SetCompatibleTextRenderingDefault(false);
            
            // Files given on the command line are processed only after the form has been shown, so
            // the summary dialog can be owned by a visible window. The paths are passed on
            // unchanged, and HandleFile strips quotes and checks that each file exists.
            MainForm form = new MainForm();
            if (args.Length > 0) {
                form.Shown += (s, e) => form.ProcessFiles(args);
            }
            Application.Run(form);
        }
    }
    
    public class SubtitleItem {
        public int SfMs { get; set; }
        public int EfMs { get; set; }
        public string Text { get; set; }
        public int OrigSf { get; set; }
    }

    public class ProcessResult {
        public string SavedPath { get; set; }
        public int DashesRemoved { get; set; }
        public int ExtendedCount { get; set; }
    }

    /// <summary>
    /// One parsed entry. SfMs and EfMs are the start and end in milliseconds, and the timing pass
    /// changes only EfMs. OrigSf keeps the .sub start frame so the start is written back exactly as
    /// read; SRT entries leave it at 0.
    /// </summary>
    public class FixerSubtitleItem {
        public int SfMs { get; set; }
        public int EfMs { get; set; }
        public string Text { get; set; }
        public int OrigSf { get; set; }
    }

    /// <summary>
    /// Counts for one handled file plus the main output path; ProcessFiles reads only the two
    /// counts.
    /// </summary>
    public class FixerProcessResult {
        public string SavedPath { get; set; }
        public int DashesRemoved { get; set; }
        public int ExtendedCount { get; set; }
    }

    /// <summary>
    /// Static parsing, timing and writing, with no state kept between calls except the encoding
    /// field below.
    /// </summary>
    public static class SubtitleProcessor {
        /// <summary>
        /// Windows-1251 encoding, used both to decode input that is not UTF-8 and to write the 1251
        /// output files.
        /// </summary>
        private static readonly Encoding Win1251 = Encoding.GetEncoding(1251);

        /// <summary>
        /// Handles one file from start to finish and returns its counts. It returns null when the
        /// path does not exist, the bytes cannot be read or an output cannot be written. The
        /// extension chooses the parser and the writer, and the encoding check chooses which output
        /// files are written.
        /// </summary>
        public static FixerProcessResult HandleFile(string path) {
            // Paths from the command line can carry spaces or quotes, so these are stripped before
            // the existence check.
            path = path.Trim().Trim('"');
            if (!File.Exists(path)) return null;

            string ext = Path.GetExtension(path).ToLower(); 
            string baseName = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
            
            string content; 
            string origEnc;
            try { 
                byte[] bytes = File.ReadAllBytes(path); 
                // Bytes that decode as strict UTF-8, plain ASCII included, are treated as UTF-8;
                // anything else is read as Windows-1251.
                if (IsUtf8(bytes)) { 
                    content = Encoding.UTF8.GetString(bytes); 
                    origEnc = "utf8"; 
                } else { 
                    content = Win1251.GetString(bytes); 
                    origEnc = "1251"; 
                } 
            }
            catch { return null; }

            // Records whether the file ended with a line break so the output can keep or omit one.
            // The content is trimmed before parsing, so blank lines at either end never reach the
            // parsers.
            bool hasTrailingNewLine = content.EndsWith("\n") || content.EndsWith("\r");
            var cleanContent = content.Trim(); 
            
            var list = new List<FixerSubtitleItem>(); 
            // Default frame rate for .sub frames until a {1}{1} line sets another. Frames on lines
            // before such a header are converted with this default.
            double fps = 23.976; 
            int totalDashesRemoved = 0; 
            int extendedCount = 0;

            if (ext == ".sub") {
                // Each line is matched on its own; lines without the {start}{end} prefix are
                // dropped and do not appear in the output.
                string[] sLns = cleanContent.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                foreach (string s in sLns) {
                    // Group 3 is the rest of the line after the two frame numbers, where |
                    // separates the lines of one entry.
                    var m = System.Text.RegularExpressions.Regex.Match(s.Trim(), @"\{(\d+)\}\{(\d+)\}(.*)");
                    if (m.Success) {
                        int sf = int.Parse(m.Groups[1].Value);
                        int ef = int.Parse(m.Groups[2].Value);
                        string text = m.Groups[3].Value;
                        
                        // A {1}{1} line carries the frame rate instead of text, and a comma
                        // decimal is accepted. Text that is no number keeps the fps in use.
                        if (sf == 1 && ef == 1) { 
                            double hFps;
                            if (double.TryParse(text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out hFps)) fps = hFps; 
                        } else { 
                            var fixedResult = FixDialogueDashes(text, true); 
                            totalDashesRemoved += fixedResult.Item2; 
                            // Converts frames to milliseconds at the current fps. Example at
                            // 23.976: frame 100 gives 100 * 1000 / 23.976 = 4170.8, rounded to
                            // 4171 ms.
                            list.Add(new FixerSubtitleItem { SfMs = (int)Math.Round(sf * 1000.0 / fps), EfMs = (int)Math.Round(ef * 1000.0 / fps), Text = fixedResult.Item1, OrigSf = sf }); 
                        }
                    }
                }
            } else if (ext == ".srt") {
                // Line endings are unified to \n, then the text is split into blocks at any blank
                // or whitespace-only line.
                string[] sBlocks = System.Text.RegularExpressions.Regex.Split(cleanContent.Replace("\r\n", "\n").Replace("\r", "\n"), @"\n\s*\n");
                foreach (string blk in sBlocks) {
                    // Blank lines are dropped. The timing line is the first one containing " -->
                    // ", anything before it (such as the cue number) is discarded, and every line
                    // after it is text. A block without a timing line is skipped.
                    var lines = blk.Split('\n').Where(l => l.Trim().Length > 0).ToList(); 
                    int timeIdx = lines.FindIndex(l => l.Trim().Contains(" --> "));
                    if (timeIdx != -1) { 
                        var tms = lines[timeIdx].Trim().Split(new[] { " --> " }, StringSplitOptions.None); 
                        // SRT text lines are joined with \n, which FixDialogueDashes then uses as
                        // its separator.
                        var fixedResult = FixDialogueDashes(string.Join("\n", lines.Skip(timeIdx + 1)), false); 
                        totalDashesRemoved += fixedResult.Item2; 
                        // A time that fails to parse becomes 0 instead of stopping the file.
                        list.Add(new FixerSubtitleItem { SfMs = SrtTimeToMs(tms[0]), EfMs = SrtTimeToMs(tms[1]), Text = fixedResult.Item1 }); 
                    }
                }
            }

            // Timing pass over the entries in file order. Each entry is finished before the next
            // one is handled, and it reads only the next entry's start, which this pass never
            // changes.
            for (int i = 0; i < list.Count; i++) {
                int originalEfMs = list[i].EfMs;
                // Length is counted without tags, pipes and line breaks; isMulti is true when the
                // entry has more than one line in either format.
                int visibleLength = CleanTextForCounting(list[i].Text).Length;
                bool isMulti = list[i].Text.Contains("|") || list[i].Text.Contains("\n");
                
                // Minimum durations by visible length: under 15 characters, 2100 ms; 15–29, 3100;
                // 30–44, 3800; for multi-line entries also 45–64, 5100 and 65–99, 6100. Any other
                // length, including a single line of 45 or more, keeps 2100. Example: a two-line
                // entry of 50 characters needs 5100 ms.
                int minDurationMs = 2100; 
                if (isMulti) {
                    if (visibleLength >= 45 && visibleLength <= 64) minDurationMs = 5100;
                    else if (visibleLength >= 65 && visibleLength <= 99) minDurationMs = 6100;
                    else if (visibleLength >= 15 && visibleLength <= 29) minDurationMs = 3100;
                    else if (visibleLength >= 30 && visibleLength <= 44) minDurationMs = 3800;
                } else { 
                    if (visibleLength >= 15 && visibleLength <= 29) minDurationMs = 3100; 
                    else if (visibleLength >= 30 && visibleLength <= 44) minDurationMs = 3800; 
                }
                
                // This only lengthens an entry; one already longer than minDurationMs keeps its
                // end. Example: SfMs 1000 with minDurationMs 3100 gives an end of at least 4100.
                if (list[i].SfMs + minDurationMs > list[i].EfMs) list[i].EfMs = list[i].SfMs + minDurationMs;
                
                if (i < list.Count - 1) {
                    // Keeps a 150 ms gap before the next entry, even when that cuts the entry
                    // below minDurationMs or below its parsed end. Example: start 1000, end 4100,
                    // next start 3000 gives end 2850. Nothing is sorted, so entries are compared
                    // in file order.
                    int nStart = list[i + 1].SfMs - 150; 
                    if (list[i].EfMs > nStart) list[i].EfMs = nStart;
                    
                    // The merge step applies only to texts over 12 visible characters. When the
                    // gap left to the next start is 1–1000 ms and ending at nStart keeps the whole
                    // entry within 3500 ms, the end moves to nStart. Example: start 0, end 2100,
                    // next start 2800 gives gapToNext 700 and nStart 2650, which is within 3500,
                    // so the end becomes 2650. If the cap above already fired, the end equals
                    // nStart and nothing changes.
                    if (visibleLength > 12) {
                        int gapToNext = list[i + 1].SfMs - list[i].EfMs; 
                        if (gapToNext > 0 && gapToNext <= 1000) { 
                            if ((nStart - list[i].SfMs) <= 3500) {
                                list[i].EfMs = nStart;
                            }
                        }
                    }
                }
                
                // Counts the entry as lengthened only when its final end lies at least 500 ms
                // after the parsed end. Example: an end moved from 2000 to 2650 counts, a move to
                // 2400 does not, and an end pulled earlier never counts.
                if (list[i].EfMs - originalEfMs >= 500) extendedCount++;
            }

            var r = new StringBuilder(); 
            if (ext == ".sub") {
                // The output always starts with a frame-rate header at three decimals, even when
                // the input had none; AppendLine ends lines with Environment.NewLine.
                r.AppendLine("{1}{1}" + fps.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)); 
                foreach (var item in list) {
                    // Only the end frame is recomputed from milliseconds, while the start is
                    // written from OrigSf. Example at 23.976: 4171 ms gives 100.004, rounded back
                    // to frame 100.
                    int endFrame = (int)Math.Round(item.EfMs * fps / 1000.0); 
                    r.AppendLine(string.Format("{{{0}}}{{{1}}}{2}", item.OrigSf, endFrame, item.Text));
                }
            } else {
                // SRT output uses CRLF throughout, numbers the cues again from 1 and ends each
                // block with an empty line.
                string nL = "\r\n"; 
                for (int idx = 0; idx < list.Count; idx++) { 
                    r.Append((idx + 1).ToString()); 
                    r.Append(nL); 
                    r.Append(FormatMsToSrt(list[idx].SfMs) + " --> " + FormatMsToSrt(list[idx].EfMs)); 
                    r.Append(nL); 
                    r.Append((list[idx].Text ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", nL)); 
                    r.Append(nL); 
                    r.Append(nL); 
                }
            }
            
            // Trailing breaks from the last block are removed, and a single CRLF is added back
            // only if the input ended with a break.
            string output = r.ToString().TrimEnd('\r', '\n') + (hasTrailingNewLine ? "\r\n" : ""); 
            
            // UTF-8 input produces two files, one UTF-8 without BOM and one Windows-1251; 1251
            // input produces a single file. Existing files with these names are overwritten. An
            // output that cannot be written, such as a locked file or a read-only folder, yields
            // null like an unreadable input, and the rest of the batch goes on.
            try {
                if (origEnc == "utf8") { 
                    File.WriteAllText(baseName + "_Fixed_UTF8" + ext, output, new UTF8Encoding(false)); 
                    File.WriteAllText(baseName + "_Fixed_1251" + ext, output, Win1251); 
                    return new FixerProcessResult { 
                        SavedPath = baseName + "_Fixed_UTF8" + ext, 
                        DashesRemoved = totalDashesRemoved, 
                        ExtendedCount = extendedCount 
                    }; 
                } else { 
                    File.WriteAllText(baseName + "_fixed" + ext, output, Win1251); 
                    return new FixerProcessResult { 
                        SavedPath = baseName + "_fixed" + ext, 
                        DashesRemoved = totalDashesRemoved, 
                        ExtendedCount = extendedCount 
                    }; 
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Parses hh:mm:ss,mmm and also accepts a dot before the fraction, which is padded or cut
        /// to three digits. Example: 00:01:02,5 gives 60000 + 2000 + 500 = 62500. A time with no
        /// fraction part or with a non-numeric field throws inside the try and yields 0.
        /// </summary>
        private static int SrtTimeToMs(string s) { 
            try { 
                var p = s.Trim().Replace(',', '.').Split(':'); 
                int h = int.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture), 
                    m = int.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture), 
                    o = int.Parse(p[2].Split('.')[0], System.Globalization.CultureInfo.InvariantCulture), 
                    ms = int.Parse(p[2].Split('.')[1].PadRight(3, '0').Substring(0, 3), System.Globalization.CultureInfo.InvariantCulture); 
                return h * 3600000 + m * 60000 + o * 1000 + ms; 
            } catch { 
                return 0; 
            } 
        }

        /// <summary>
        /// Formats milliseconds as hh:mm:ss,mmm, with negative values clamped to 0. Example:
        /// 3723004 gives 01:02:03,004.
        /// </summary>
        private static string FormatMsToSrt(int totalMs) {
            if (totalMs < 0) totalMs = 0;
            int h = totalMs / 3600000;
            int m = (totalMs % 3600000) / 60000;
            int s = (totalMs % 60000) / 1000;
            int ms = totalMs % 1000;
            return string.Format("{0:D2}:{1:D2}:{2:D2},{3:D3}", h, m, s, ms);
        }

        /// <summary>
        /// Removes {...} and &lt;...&gt; tags, then pipes and \n, and trims the result. Example:
        /// &lt;i&gt;Hello&lt;/i&gt;|World becomes HelloWorld, which is 10 characters.
        /// </summary>
        private static string CleanTextForCounting(string t) {
            return System.Text.RegularExpressions.Regex.Replace(t, @"(\{[^}]+\}|<[^>]+>)", "").Replace("|", "").Replace("\n", "").Trim();
        }

        /// <summary>
        /// Removes a dash only at the start of the entry's first line, keeping an opening {Y:i},
        /// {Y:b}, &lt;i&gt; or &lt;b&gt; tag in front of the text; later lines keep their dashes.
        /// Example: "- Hi|- Bye" becomes "Hi|- Bye" with a count of 1, and "&lt;i&gt;- Hi" becomes
        /// "&lt;i&gt;Hi". The first line is trimmed even when no dash is found.
        /// </summary>
        private static Tuple<string, int> FixDialogueDashes(string text, bool isSub) {
            string separator = isSub ? "|" : "\n";
            var lines = text.Split(new string[] { separator }, StringSplitOptions.None);
            int removedCount = 0;
            
            if (lines.Length > 0) {
                string origLine0 = lines[0];
                lines[0] = System.Text.RegularExpressions.Regex.Replace(
                    lines[0],
                    @"^(\{Y:[ib]\}|<i>|<b>)?\s*-\s*",
                    "$1"
                ).Trim();

                // Adds at most one per entry. The original is trimmed too, so that surrounding
                // spaces alone are not counted as a dash.
                if (origLine0.Trim() != lines[0]) { removedCount++; }
            }
            return new Tuple<string, int>(string.Join(separator, lines), removedCount);
        }

        /// <summary>
        /// Strict UTF-8 check: a decoder created with throwOnInvalidBytes set to true throws on any
        /// invalid sequence, and the catch turns that into false.
        /// </summary>
        private static bool IsUtf8(byte[] b) { 
            try { 
                new UTF8Encoding(false, true).GetString(b); 
                return true; 
            } catch { 
                return false; 
            } 
        }
    }
}
