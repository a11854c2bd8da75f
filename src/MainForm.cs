/*
 * Main window of a desktop hardware-scan tool. It reads the PC's hardware on a worker thread,
 * shows it as a two-column table, and lets the user send the report to a server, export it as an
 * image or PDF, or run a benchmark whose result is added to the report. The current ScanReport is
 * the shared state: the constructor argument or RunScan fills it, ShowSpec turns it into rows
 * through SpecRows, and ExportSheet, RunBench and Send read it. Send gets back a claim code, shows
 * it with a QR image in the right-hand panel and starts a timer whose Poll calls ask the server
 * whether the code was claimed or has expired. ResetSide drops that code and stops polling when a
 * scan or benchmark changes the report. Picking the other language sets SwitchLang and closes the
 * form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElneLix
{
    public class MainForm : Form
    {
        /// <summary>
        /// Every font built in this form uses this family; only the size and style vary.
        /// </summary>
        private const string FontName = "Segoe UI";

        /// <summary>Set when the user picks the other language.</summary>
        public bool SwitchLang { get; private set; }

        /// <summary>
        /// Server client. Send uses it to post the report, Poll to query the claim status, and
        /// RunBench to get a start value before measuring.
        /// </summary>
        private readonly Api api;
        /// <summary>
        /// The report on screen. It is null until the first scan finishes unless one was passed to
        /// the constructor, and a finished benchmark writes its result into it.
        /// </summary>
        private ScanReport report;
        /// <summary>
        /// Reply to the last successful Send. Poll and the open-in-browser button act only while it
        /// is non-null, and ResetSide clears it.
        /// </summary>
        private CreateScanReply sent;

        private readonly Button sendBtn;
        private readonly Button rescanBtn;
        private readonly Button openBtn;
        private readonly Button exportBtn;
        private readonly Button benchBtn;
        /// <summary>
        /// Claim-status timer, ticking every 3000 ms. Send starts it; ResetSide, Poll's end states
        /// and closing the form stop it.
        /// </summary>
        private readonly Timer poll = new Timer { Interval = 3000 };
        private readonly TableLayoutPanel specTable = new TableLayoutPanel();
        private readonly Label status = new Label();
        private readonly Label benchStatus = new Label();
        /// <summary>
        /// Rows last drawn by ShowSpec. ExportSheet renders these same rows, so the saved sheet
        /// matches the table rather than re-deriving it.
        /// </summary>
        private List<KeyValuePair<string, List<string>>> rows = new List<KeyValuePair<string, List<string>>>();
        /// <summary>
        /// Non-null only while a benchmark runs. RunBench uses it both as the running flag and to
        /// cancel, and the finally block there clears it.
        /// </summary>
        private System.Threading.CancellationTokenSource benchCts;

        private readonly Panel side = new Panel();
        private readonly Label sideTitle = new Label();
        private readonly Label sideText = new Label();
        private readonly Label codeLabel = new Label();
        private readonly Label expiryLabel = new Label();
        private readonly Label claimedLabel = new Label();
        private readonly QrBox qr = new QrBox();

        /// <summary>The detected report.</summary>
        public ScanReport Report { get { return report; } }

        private static string SideIntro
        {
            get
            {
                return L.T("Gắn kết quả quét vào tài khoản jalrarix để cập nhật máy đã khai hoặc tạo máy mới. Linh kiện đọc được từ máy có nhãn “Xác thực đang dùng” trên bảng xếp hạng và chợ.",
                    "Link this scan to your jalrarix account to update a machine you already added or create a new one. Parts read from this PC get the “Verified in use” label on the leaderboard and market.");
            }
        }

        // Palette: ground, surface and the cobalt call-to-action.
        private static readonly Color Ground = Color.FromArgb(0x08, 0x0F, 0x24);
        /// <summary>
        /// Surface is the side panel's background. Raised is the secondary-button and
        /// disabled-button background.
        /// </summary>
        private static readonly Color Surface = Color.FromArgb(0x0F, 0x18, 0x30);
        private static readonly Color Raised = Color.FromArgb(0x18, 0x23, 0x3F);
        private static readonly Color Ink = Color.White;
        /// <summary>
        /// Muted is for labels and secondary text. Faint is for notes, the version and disabled
        /// button text.
        /// </summary>
        private static readonly Color Muted = Color.FromArgb(0xB3, 0xBC, 0xD3);
        private static readonly Color Faint = Color.FromArgb(0x8F, 0x99, 0xB3);
        private static readonly Color Accent = Color.FromArgb(0x00, 0xA6, 0xFF);
        private static readonly Color Cta = Color.FromArgb(0x17, 0x69, 0xFF);
        /// <summary>
        /// Warn colours failures, an expired code and values that could not be read.
        /// </summary>
        private static readonly Color Warn = Color.FromArgb(0xE5, 0xA9, 0x3B);

        /// <summary>
        /// Passing an existing report skips the first scan; the Shown handler then just displays
        /// it.
        /// </summary>
        public MainForm(Api api, ScanReport existing = null)
        {
            this.api = api;
            report = existing;
            Text = L.T("jalrarix — Quét cấu hình máy", "jalrarix — PC hardware scan");
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            ClientSize = new Size(940, 710);
            MinimumSize = new Size(820, 690);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Ground;
            ForeColor = Ink;
            Font = new Font(FontName, 10F);
            // The window icon is taken from the running executable. A failure leaves the default
            // icon, and the logo below is then built from that or left empty.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var head = new Panel
            {
                Dock = DockStyle.Top,
                Height = 64,
                BackColor = Ground,
                Padding = new Padding(24, 16, 24, 0),
            };
            var logo = new PictureBox
            {
                Size = new Size(32, 32),
                Location = new Point(24, 16),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Ground,
            };
            try
            {
                // The icon is re-requested at 64 px so the 32 px logo is scaled down by the Zoom
                // mode rather than up.
                if (Icon != null) logo.Image = new Icon(Icon, new Size(64, 64)).ToBitmap();
            }
            catch { }
            var brand = new Label
            {
                Text = "jalrarix",
                Font = new Font(FontName, 18F, FontStyle.Bold),
                ForeColor = Ink,
                AutoSize = true,
                Location = new Point(62, 14),
            };
            var sub = new Label
            {
                Text = L.T("Quét cấu hình máy", "Hardware scan"),
                Font = new Font(FontName, 11F),
                ForeColor = Muted,
                AutoSize = true,
                Location = new Point(80, 23),
            };
            // The version text is fixed here and matches the value RunScan passes to Scanner.Scan.
            var ver = new Label
            {
                Text = L.T("phiên bản ", "version ") + "0.7.0",
                ForeColor = Faint,
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
            };
            // The link shows the name of the language not in use, so it reads as the target of the
            // switch.
            var langBtn = new LinkLabel
            {
                Text = L.En ? "Tiếng Việt" : "English",
                AutoSize = true,
                LinkColor = Accent,
                ActiveLinkColor = Ink,
                LinkBehavior = LinkBehavior.HoverUnderline,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
            };
            langBtn.TabStop = false;
            langBtn.LinkClicked += delegate(object s, LinkLabelLinkClickedEventArgs e)
            {
                // Only a left click switches. The form closes with SwitchLang set, and the caller
                // can read the flag through its public getter after the window is gone.
                if (e.Button == MouseButtons.Left) { SwitchLang = true; Close(); }
            };
            head.Controls.AddRange(new Control[] { logo, brand, sub, ver, langBtn });

            // Version and language toggle sit at the right edge, whatever the window width.
            head.Resize += delegate
            {
                // Right-aligned by hand: the toggle sits 24 px from the edge and the version 16 px
                // to its left. Both are placed after their AutoSize widths are known.
                langBtn.Location = new Point(head.ClientSize.Width - langBtn.Width - 24, 26);
                ver.Location = new Point(langBtn.Left - ver.Width - 16, 26);
            };
            head.Layout += delegate
            {
                // The subtitle follows the brand label's actual right edge, which depends on the
                // bold 18 pt font width and DPI. The 80 px set above is only a starting point.
                sub.Location = new Point(brand.Right + 8, sub.Top);
            };

            // The side panel holds the claim flow. It starts with the intro text, and Send, Poll
            // and ResetSide swap its contents.
            side.Dock = DockStyle.Right;
            side.Width = 340;
            side.BackColor = Surface;
            side.Padding = new Padding(24);
            sideTitle.Text = L.T("Gắn vào tài khoản", "Link to your account");
            sideTitle.Font = new Font(FontName, 13F, FontStyle.Bold);
            sideTitle.AutoSize = true;
            sideText.ForeColor = Muted;
            sideText.AutoSize = true;
            sideText.MaximumSize = new Size(280, 0);
            sideText.Text = SideIntro;
            // The QR box, code, expiry, open button and claimed labels all start hidden. Send and
            // Poll show them, and ResetSide hides them again.
            qr.Size = new Size(200, 200);
            qr.Visible = false;
            codeLabel.Font = new Font(FontName, 22F, FontStyle.Bold);
            codeLabel.ForeColor = Accent;
            codeLabel.AutoSize = true;
            codeLabel.Visible = false;
            expiryLabel.ForeColor = Faint;
            expiryLabel.AutoSize = true;
            expiryLabel.MaximumSize = new Size(280, 0);
            expiryLabel.Visible = false;
            claimedLabel.ForeColor = Accent;
            claimedLabel.Font = new Font(FontName, 11F, FontStyle.Bold);
            claimedLabel.AutoSize = true;
            claimedLabel.MaximumSize = new Size(280, 0);
            claimedLabel.Visible = false;

            openBtn = MakeButton(L.T("Mở trên trình duyệt máy này", "Open in this PC’s browser"), false);
            openBtn.Visible = false;
            openBtn.Width = 280;
            // The button only opens the claim page while a reply is held. After ResetSide it does
            // nothing even if still clicked.
            openBtn.Click += delegate { if (sent != null) Open(sent.ClaimUrl); };

            var sideStack = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Surface,
                AutoScroll = false,
            };
            // Gap panels give fixed vertical spacing between the stacked items, since the top-down
            // flow has no per-item spacing of its own.
            sideStack.Controls.AddRange(new Control[]
            {
                sideTitle, Gap(8), sideText, Gap(16), qr, Gap(12), codeLabel, Gap(4),
                expiryLabel, Gap(16), openBtn, Gap(12), claimedLabel,
            });
            side.Controls.Add(sideStack);

            // Docking is applied from the last-added control back. Within content, actions takes
            // the bottom strip, then heading, status and the spec table stack downward from the
            // top in that order.
            var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 8, 24, 24), BackColor = Ground };
            var heading = new Label
            {
                Text = L.T("Cấu hình máy này", "This PC’s configuration"),
                Font = new Font(FontName, 13F, FontStyle.Bold),
                AutoSize = true,
                Dock = DockStyle.Top,
            };
            status.ForeColor = Muted;
            status.AutoSize = true;
            status.Dock = DockStyle.Top;
            status.Padding = new Padding(0, 6, 0, 10);
            status.Text = L.T("Đang đọc cấu hình…", "Reading hardware…");
            specTable.Dock = DockStyle.Top;
            specTable.AutoSize = true;
            specTable.ColumnCount = 2;
            specTable.BackColor = Ground;
            // The key column is absolutely sized and a little wider for English labels. The value
            // column takes the rest.
            specTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, L.En ? 120 : 110));
            specTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 180,
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = Ground,
                Padding = new Padding(0, 12, 0, 0),
            };
            // The action buttons start disabled and are enabled together once a report exists:
            // after RunScan, or in the Shown handler for a passed-in report.
            sendBtn = MakeButton(SendLabel, true);
            sendBtn.Width = 220;
            sendBtn.Enabled = false;
            rescanBtn = MakeButton(L.T("Quét lại", "Scan again"), false);
            rescanBtn.Width = L.En ? 120 : 110;
            rescanBtn.Enabled = false;
            exportBtn = MakeButton(L.T("Xuất ảnh / PDF", "Save image / PDF"), false);
            exportBtn.Width = L.En ? 170 : 150;
            exportBtn.Enabled = false;
            exportBtn.Click += delegate { ExportSheet(); };
            // The benchmark button also serves as the stop button: RunBench changes its text while
            // running and cancels on a second click.
            benchBtn = MakeButton(BenchLabel, false);
            benchBtn.Width = L.En ? 130 : 140;
            benchBtn.Enabled = false;
            benchBtn.Margin = new Padding(0, 10, 12, 0);
            // Async handlers on WinForms events run on the UI thread. Their awaits resume there,
            // so RunBench, Send and RunScan can touch controls after awaiting.
            benchBtn.Click += async delegate { await RunBench(); };
            benchStatus.ForeColor = Muted;
            benchStatus.AutoSize = true;
            benchStatus.MaximumSize = new Size(380, 0);
            benchStatus.Margin = new Padding(0, 16, 0, 0);
            benchStatus.Text = L.T("Đo sức mạnh thật bằng Blender Benchmark, so với trung bình của cùng mẫu CPU / card.",
                "Measure real performance with Blender Benchmark against the average of the same CPU / card.");
            sendBtn.Click += async delegate { await Send(); };
            rescanBtn.Click += async delegate { await RunScan(); };
            var note = new Label
            {
                Text = L.T("Chỉ gửi thông tin phần cứng ở trên. Không gửi tên máy, tên người dùng, số serial hay tệp nào.",
                    "Only the hardware details above are sent. No computer name, user name, serial numbers or files."),
                ForeColor = Faint,
                AutoSize = true,
                MaximumSize = new Size(520, 0),
                Margin = new Padding(0, 10, 0, 0),
            };
            actions.Controls.AddRange(new Control[] { sendBtn, rescanBtn, exportBtn, benchBtn, benchStatus });
            // Flow breaks end the first line after the export button and the second after the
            // benchmark status, so the privacy note gets its own third line.
            actions.SetFlowBreak(exportBtn, true);
            actions.SetFlowBreak(benchStatus, true);
            actions.Controls.Add(note);

            content.Controls.Add(specTable);
            content.Controls.Add(status);
            content.Controls.Add(heading);
            content.Controls.Add(actions);

            // As with content, the last-added head docks first across the full width, then side
            // takes the right below it and content fills what is left.
            Controls.Add(content);
            Controls.Add(side);
            Controls.Add(head);

            poll.Tick += async delegate { await Poll(); };

            // The scan starts on Shown rather than in the constructor, so the window is already
            // visible with its "reading" status while the hardware is read.
            Shown += async delegate
            {
                if (report == null) await RunScan();
                else { ShowSpec(report); status.Text = ScannedNote(); sendBtn.Enabled = rescanBtn.Enabled = exportBtn.Enabled = benchBtn.Enabled = true; }
            };
            // Closing stops polling and cancels any running benchmark. The benchmark's own finally
            // block then clears the token source.
            FormClosed += delegate { poll.Stop(); if (benchCts != null) benchCts.Cancel(); };
        }

        /// <summary>
        /// Runs a fresh scan. It disables all four action buttons for the duration and re-enables
        /// them only after the new report is drawn.
        /// </summary>
        private async Task RunScan()
        {
            sendBtn.Enabled = rescanBtn.Enabled = exportBtn.Enabled = benchBtn.Enabled = false;
            // The old claim code belonged to the previous report, so it is dropped and polling
            // stopped before the new scan starts.
            ResetSide();
            status.ForeColor = Muted;
            status.Text = L.T("Đang đọc cấu hình…", "Reading hardware…");

            // Scanning runs on a thread-pool thread so the window keeps repainting; the assignment
            // and drawing after the await happen back on the UI thread.
            report = await Task.Run(() => Scanner.Scan("elnelix/0.7.0"));
            ShowSpec(report);
            status.Text = ScannedNote();
            sendBtn.Enabled = rescanBtn.Enabled = exportBtn.Enabled = benchBtn.Enabled = true;
        }

        private static string BenchLabel { get { return L.T("Đo hiệu năng", "Benchmark"); } }
        private static string SendLabel { get { return L.T("Gắn vào tài khoản jalrarix", "Link to jalrarix account"); } }

        /// <summary>
        /// Stamps the local time of the read, e.g. "Read at 14:05", and reminds the user that the
        /// power supply must be added by hand.
        /// </summary>
        private static string ScannedNote()
        {
            return L.T("Đọc lúc " + DateTime.Now.ToString("HH:mm") + ". Nguồn (PSU) không đọc được bằng phần mềm — khai trên web.",
                "Read at " + DateTime.Now.ToString("HH:mm") + ". The power supply can’t be detected by software — add it on the web.");
        }

        /// <summary>
        /// Rebuilds the whole table from a report and keeps the rows so the export sheet uses
        /// exactly what is shown.
        /// </summary>
        private void ShowSpec(ScanReport r)
        {
            specTable.SuspendLayout();
            // Controls, row styles and the row count are all reset, because AddRow appends by
            // incrementing RowCount and placing the labels at the last index.
            specTable.Controls.Clear();
            specTable.RowStyles.Clear();
            specTable.RowCount = 0;
            rows = SpecRows(r);
            // The power-supply row is found by comparing its key with PsuKey and drawn in Faint,
            // since it is a placeholder and not a reading.
            foreach (var row in rows)
                AddRow(row.Key, row.Value, row.Key == PsuKey ? (Color?)Faint : null);
            specTable.ResumeLayout();
        }

        public static string PsuKey { get { return L.T("Nguồn", "Power supply"); } }
        public static string Unreadable { get { return L.T("Không đọc được", "Not detected"); } }

        /// <summary>
        /// Turns a report into labelled rows of display strings in a fixed order: laptop, CPU,
        /// graphics, board, RAM, storage, display, performance if present, and power supply for
        /// non-laptops. It is public and static, so other code can produce the same rows without a
        /// form.
        /// </summary>
        public static List<KeyValuePair<string, List<string>>> SpecRows(ScanReport r)
        {
            var list = new List<KeyValuePair<string, List<string>>>();
            // Every row passes through this helper, which drops null or blank values. A row whose
            // values all vanish is kept with an empty list, and AddRow then shows Unreadable for
            // it.
            Action<string, IEnumerable<string>> row = delegate(string k, IEnumerable<string> values)
            {
                list.Add(new KeyValuePair<string, List<string>>(k, values.Where(v => !string.IsNullOrWhiteSpace(v)).ToList()));
            };

            // On a laptop the machine is the laptop itself — the loose CPU/GPU rows below describe its internals.
            if (r.Chassis == "laptop")
                row(L.T("Laptop", "Laptop"), new[] { r.System != null ? (Brand(r.System.Manufacturer) + " " + r.System.Model).Trim() : L.T("Laptop", "Laptop") });
            // With no CPU info, Name is null and the cores check is false, so the value becomes an
            // empty string and is filtered out. A 6-core, 12-thread CPU gives "Name  ·  6 cores /
            // 12 threads".
            row("CPU", new[] { r.Cpu?.Name + (r.Cpu?.Cores > 0 ? L.T("  ·  " + r.Cpu.Cores + " nhân / " + r.Cpu.Threads + " luồng", "  ·  " + r.Cpu.Cores + " cores / " + r.Cpu.Threads + " threads") : "") });
            // Cards are listed largest VRAM first, with missing VRAM counted as 0. Each optional
            // detail is appended only when positive; e.g. 8589934592 bytes, gen 4 and 115 W give "
            // ·  8 GB  ·  PCIe 4.0  ·  115 W".
            row(L.T("Card đồ họa", "Graphics card"), r.Gpus.OrderByDescending(g => g.VramBytes ?? 0).Select(g =>
                g.Name +
                (g.VramBytes > 0 ? "  ·  " + Gb(g.VramBytes.Value, 1024) + " GB" : "") +
                (g.PcieGen > 0 ? "  ·  PCIe " + g.PcieGen + ".0" : "") +
                (g.TgpW > 0 ? "  ·  " + g.TgpW + " W" : "")));
            // A missing board gives " " after joining an empty brand with a null product, which
            // Trim turns into "" and the row helper drops.
            row("Mainboard", new[] { (Brand(r.Board?.Manufacturer) + " " + r.Board?.Product).Trim() });
            row("RAM", RamLines(r.Ram));
            // Disks pass the filter only above 16,000,000,000 bytes, a decimal cutoff. DiskLine
            // formats the ones that remain.
            row(L.T("Ổ cứng", "Storage"), r.Disks
                .Where(d => d.BusType != 7 && d.SizeBytes > 16000000000) // skip USB drives and anything under 16 GB
                .Select(DiskLine));
            // A null display yields a null value, which is filtered, so the row shows as
            // unreadable.
            row(L.T("Màn hình", "Display"), new[] { r.Display != null ? r.Display.Width + " × " + r.Display.Height : null });
            if (r.Bench != null)
            {
                // Missing CPU or GPU results are skipped. The CPU entry is labelled just "CPU",
                // while the GPU entry shows its name and type, each followed by the rounded score
                // and the benchmark version.
                row(L.T("Hiệu năng", "Performance"), new[] { r.Bench.Cpu, r.Bench.Gpu }
                    .Where(d => d != null)
                    .Select(d => (d.Type == "CPU" ? "CPU" : d.Name + " (" + d.Type + ")") + L.T("  ·  " + d.Score.ToString("0") + " điểm Blender " + r.Bench.Blender, "  ·  " + d.Score.ToString("0") + " Blender " + r.Bench.Blender + " points")));
            }
            // Laptops get no power-supply row because their first row already stands for the whole
            // machine.
            if (r.Chassis != "laptop")
                row(PsuKey, new[] { L.T("Không đọc được — khai trên web", "Not detected — add it on the web") });
            return list;
        }

        /// <summary>Makers register their own casing on SMBIOS (MICRO-STAR, ASUSTek, PT…); the site wants the familiar brand.</summary>
        private static string Brand(string m)
        {
            // An empty result lets callers that join it with a model and Trim fall back to the
            // model alone.
            if (string.IsNullOrEmpty(m)) return "";
            // Checks run on an upper-cased copy and in order. "ASUSTeK Computer Inc." gives
            // "ASUS", and "Micro-Star International" gives "MSI".
            string u = m.ToUpperInvariant();
            if (u.StartsWith("ASUS")) return "ASUS";
            if (u.StartsWith("MICRO-STAR") || u.StartsWith("MSI")) return "MSI";
            if (u.Contains("GIGABYTE")) return "Gigabyte";
            if (u.Contains("ASROCK")) return "ASRock";
            if (u.Contains("BIOSTAR")) return "Biostar";
            // Placeholder strings OEM firmware writes instead of the real vendor.
            if (u.StartsWith("TO BE FILLED") || u.StartsWith("DEFAULT")) return "";
            // Makers with no rule above keep the string exactly as read, original casing included.
            return m;
        }

        /// <summary>
        /// Builds one line per group of identical modules plus a total line when there is more than
        /// one module. With an empty list it yields nothing, and the row shows as unreadable.
        /// </summary>
        private static IEnumerable<string> RamLines(List<RamInfo> ram)
        {
            // Maps the SMBIOS memory-type code to a name; codes not listed here simply omit the
            // type.
            var type = new Dictionary<int, string> { { 24, "DDR3" }, { 26, "DDR4" }, { 34, "DDR5" } };
            // Modules are grouped by rounded size, type, speed and part number, so only fully
            // matching sticks are counted together and mixed kits get separate lines.
            var groups = ram.GroupBy(m => new
            {
                size = Gb(m.CapacityBytes, 1024),
                kind = m.SmbiosType ?? 0,
                speed = m.SpeedMhz ?? 0,
                part = m.PartNumber ?? "",
            });
            foreach (var group in groups)
            {
                int count = group.Count();
                string name;
                string kind = type.TryGetValue(group.Key.kind, out name) ? " " + name : "";
                string speed = group.Key.speed > 0 ? " " + group.Key.speed + " MHz" : "";
                string part = group.Key.part != "" ? "  ·  " + group.Key.part : "";
                // Two matching 8 GB DDR4 sticks at 3200 MHz give "2 × 8 GB DDR4 3200 MHz",
                // followed by "  ·  " and the part number when one is known.
                yield return (count > 1 ? count + " × " + group.Key.size + " GB" : group.Key.size + " GB") + kind + speed + part;
            }
            // The total is rounded from the summed bytes, not from the per-group sizes, so it is
            // computed from the raw module capacities.
            double total = ram.Sum(m => m.CapacityBytes);
            // The total line depends on the module count, not the group count. Two identical
            // sticks still get "Total 16 GB" under their single "2 × 8 GB" line.
            if (ram.Count > 1)
                yield return L.T("Tổng ", "Total ") + Gb(total, 1024) + " GB";
        }

        /// <summary>
        /// Formats one disk as model, decimal size and bus, plus a marker for the Windows drive and
        /// the health percentage when known.
        /// </summary>
        private static string DiskLine(DiskInfo d)
        {
            // NVMe disks show their PCIe generation. Other disks are split by media type into HDD
            // (3) or SATA SSD.
            string bus = d.BusType == Scanner.BusNvme
                ? "NVMe" + (d.PcieGen > 0 ? " Gen" + d.PcieGen : "")
                : d.MediaType == 3 ? "HDD" : "SSD SATA";
            // Sizes use decimal units as drive makers label them. 512110190592 bytes rounds to 512
            // GB.
            double gb = Math.Round(d.SizeBytes / 1e9);
            // From 1000 GB up the size is shown in TB to one decimal. 2000 GB gives "2 TB", and
            // 1024 GB gives 1.024, which rounds to "1 TB".
            string size = gb >= 1000 ? Math.Round(gb / 1000, 1) + " TB" : gb + " GB";
            return d.Model + "  ·  " + size + "  ·  " + bus +
                (d.IsBoot ? L.T("  ·  ổ Windows", "  ·  Windows drive") : "") +
                (d.HealthPct.HasValue ? L.T("  ·  sức khỏe ", "  ·  health ") + d.HealthPct + "%" : "");
        }

        /// <summary>
        /// Divides by the unit three times and rounds. With unit 1024, 8589934592 bytes gives 8,
        /// and 17179869184 gives 16.
        /// </summary>
        private static long Gb(double bytes, int unit)
        {
            return (long)Math.Round(bytes / unit / unit / unit);
        }

        /// <summary>
        /// Saves the displayed rows as a PNG or A4 PDF sheet chosen in a save dialog. It reports
        /// success in the status line and failure in a message box.
        /// </summary>
        private void ExportSheet()
        {
            if (report == null) return;
            // The default name carries today's date. AddExtension makes the dialog append the
            // extension of the selected filter when the user types none.
            var dialog = new SaveFileDialog
            {
                Title = L.T("Xuất cấu hình", "Save configuration"),
                Filter = L.T("Ảnh PNG (*.png)|*.png|PDF khổ A4 (*.pdf)|*.pdf", "PNG image (*.png)|*.png|A4 PDF (*.pdf)|*.pdf"),
                FileName = "elnelix-" + DateTime.Now.ToString("yyyy-MM-dd"),
                AddExtension = true,
            };
            using (dialog)
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The sheet logo is optional: if the icon cannot be rendered at 256 px, null
                    // is passed to the renderer. A using on a null reference is allowed and
                    // disposes nothing.
                    Image sheetLogo = null;
                    try
                    {
                        if (Icon != null) using (var big = new Icon(Icon, new Size(256, 256))) sheetLogo = big.ToBitmap();
                    }
                    catch { }
                    // The logo and the rendered bitmap are both disposed once the file is written,
                    // including when Save throws.
                    using (sheetLogo)
                    using (Bitmap sheet = SheetExport.Render(rows, report.Os, DateTime.Now, sheetLogo))
                        SheetExport.Save(sheet, dialog.FileName);
                    // Colour is reset to Muted because an earlier state may have left the status
                    // label in another colour.
                    status.ForeColor = Muted;
                    status.Text = L.T("Đã lưu ", "Saved ") + Path.GetFileName(dialog.FileName);
                }
                catch (Exception ex)
                {
                    // Any failure from rendering or writing is shown as its message, and the
                    // status line is left unchanged.
                    MessageBox.Show(this, ex.Message, L.T("Chưa xuất được", "Couldn’t save"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        }

        /// <summary>
        /// Runs the benchmark after the user confirms, shows its progress under the button, and on
        /// success stores the result in the report and redraws the table.
        /// </summary>
        private async Task RunBench()
        {
            // A second click while measuring stops the run.
            if (benchCts != null) { benchCts.Cancel(); return; }
            // Nothing to attach a result to before the first scan, although the button is only
            // enabled once a report exists.
            if (report == null) return;
            var answer = MessageBox.Show(this,
                L.T("Phần mềm sẽ tải công cụ đo chính thức của Blender (lần đầu khoảng 500 MB, lưu ở %LOCALAPPDATA%\\elnelix\\bench) rồi render 3 cảnh thử trên CPU và card đồ họa, mất khoảng 5–10 phút.\n\nMáy chạy hết công suất trong lúc đo: laptop nên cắm sạc, đóng các ứng dụng nặng và không dùng máy cho đến khi đo xong để kết quả chính xác.\n\nBắt đầu đo?",
                    "elnelix will download the official Blender benchmark tool (about 500 MB the first time, stored in %LOCALAPPDATA%\\elnelix\\bench) and render 3 test scenes on the CPU and graphics card. It takes about 5–10 minutes.\n\nYour PC runs at full load while measuring: plug in laptops, close heavy apps and leave the PC alone until it finishes for an accurate result.\n\nStart the benchmark?"),
                BenchLabel, MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk);
            if (answer != DialogResult.OK) return;

            // The source is created before anything is awaited, so a click during the run reaches
            // the cancel branch above.
            benchCts = new System.Threading.CancellationTokenSource();
            var bench = new Bench();
            // Progress may be raised off the UI thread. BeginInvoke posts the update to the UI
            // thread without blocking the benchmark, and a call already on the UI thread updates
            // directly.
            bench.Progress += delegate(string text, int pct)
            {
                Action show = delegate
                {
                    benchStatus.ForeColor = Ink;
                    benchStatus.Text = text + "  " + pct + "%";
                };
                if (InvokeRequired) BeginInvoke(show);
                else show();
            };
            benchBtn.Text = L.T("Dừng đo", "Stop");
            // Sending and rescanning are blocked while measuring, since either would replace or
            // send a report the result has not reached yet. Export stays available.
            sendBtn.Enabled = rescanBtn.Enabled = false;
            try
            {
                // The hint is the name of the card with the most VRAM, the same one listed first
                // in the graphics row, or null when no card was read.
                string gpuHint = report.Gpus.OrderByDescending(g => g.VramBytes ?? 0).FirstOrDefault()?.Name;
                // A value is fetched from the server before measuring and handed to the benchmark
                // run. If this call fails, the run never starts and the general catch reports the
                // error.
                string nonce = await api.BenchStartAsync();
                report.Bench = await bench.RunAsync(gpuHint, nonce, benchCts.Token);
                // Redrawing adds the Performance row from the stored result.
                ShowSpec(report);
                // The report now differs from anything sent earlier, so any shown code is dropped
                // and the send button returns to its normal label for a new send.
                ResetSide();
                benchStatus.ForeColor = Accent;
                benchStatus.Text = L.T("Đo xong. Gắn vào tài khoản để xem so sánh với trung bình của cùng mẫu CPU / card.",
                    "Done. Link to your account to compare with the average of the same CPU / card.");
            }
            catch (BenchCancelled)
            {
                benchStatus.ForeColor = Muted;
                benchStatus.Text = L.T("Đã dừng đo.", "Benchmark stopped.");
            }
            catch (Exception ex)
            {
                benchStatus.ForeColor = Warn;
                benchStatus.Text = L.T("Chưa đo được: ", "Benchmark failed: ") + ex.Message;
            }
            finally
            {
                // Clearing the source here lets the next click start a new run, whatever way this
                // one ended.
                benchCts = null;
                benchBtn.Text = BenchLabel;
                sendBtn.Enabled = rescanBtn.Enabled = true;
            }
        }

        /// <summary>
        /// Sends the report and fills the side panel with the returned QR image, short code, expiry
        /// and link, then starts polling for a claim.
        /// </summary>
        private async Task Send()
        {
            // No-op before a report exists.
            if (report == null) return;
            // Rescanning waits for the reply, which would otherwise put the old scan's code and
            // polling back next to the new hardware.
            sendBtn.Enabled = rescanBtn.Enabled = false;
            // After success the button stays disabled with "Sent" as its text, so a report is sent
            // once until a rescan or benchmark resets the panel.
            sendBtn.Text = L.T("Đang gửi…", "Sending…");
            try
            {
                sent = await api.SendAsync(report);
                qr.Set(sent.Qr);
                qr.Visible = true;
                sideTitle.Text = L.T("Quét mã bằng điện thoại", "Scan the code with your phone");
                // The page shown is the server's host, with scheme and path removed, followed by a
                // language-specific path.
                sideText.Text = L.T("Hoặc mở trang dưới đây và nhập mã:", "Or open this page and enter the code:") + Environment.NewLine + Host(api.Server) + (L.En ? "/en/quet" : "/quet");
                codeLabel.Text = sent.Pretty;
                codeLabel.Visible = true;
                DateTime expires;
                // The expiry is shown as a local time when it parses. Otherwise a fixed "30
                // minutes from now" text is used instead.
                string until = DateTime.TryParse(sent.ExpiresAt, out expires) ? expires.ToLocalTime().ToString("HH:mm") : L.T("30 phút nữa", "30 minutes from now");
                expiryLabel.Text = L.T("Mã dùng được đến " + until + ". Sau khi đăng nhập, chọn cập nhật máy đã có hoặc tạo máy mới.",
                    "The code works until " + until + ". After signing in, choose to update a machine you have or create a new one.");
                expiryLabel.Visible = true;
                openBtn.Visible = true;
                claimedLabel.Visible = false;
                sendBtn.Text = L.T("Đã gửi", "Sent");
                // Only rescanning is re-enabled, since sending again would issue a second code for
                // the same report.
                rescanBtn.Enabled = true;
                // Polling starts only after the side panel shows the code, so a claim cannot be
                // reported before the code is visible.
                poll.Start();
            }
            catch (ApiException ex)
            {
                // Only API errors are caught. The button label and both buttons are restored so
                // the user can retry.
                MessageBox.Show(this, ex.Message, L.T("Chưa gửi được", "Couldn’t send"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                sendBtn.Text = SendLabel;
                sendBtn.Enabled = rescanBtn.Enabled = true;
            }
        }

        /// <summary>
        /// One timer tick: asks the server about the current code and switches the side panel to
        /// "linked" or "expired", or leaves it untouched while still pending.
        /// </summary>
        private async Task Poll()
        {
            // A tick can arrive after ResetSide cleared the reply, so the timer is stopped then.
            if (sent == null) { poll.Stop(); return; }
            ScanStatus st;
            // Any failure of the status request is ignored, and the next tick simply asks again.
            try { st = await api.StatusAsync(sent.Code); }
            catch { return; }
            if (st == null) return;

            // A claim wins over expiry. Both stop the timer, but only a claim also hides the code
            // and expiry labels and replaces the side text.
            if (st.Claimed != null)
            {
                poll.Stop();
                // The machine name falls back to a generic word and the handle part is left out
                // when the server sends none.
                claimedLabel.Text = L.En
                    ? "Linked to " + (st.Claimed.MachineName ?? "your machine") + (st.Claimed.Handle != null ? " of @" + st.Claimed.Handle : "") + ". You can close the app."
                    : "Đã gắn vào " + (st.Claimed.MachineName ?? "máy") + (st.Claimed.Handle != null ? " của @" + st.Claimed.Handle : "") + ". Có thể đóng phần mềm.";
                claimedLabel.ForeColor = Accent;
                claimedLabel.Visible = true;
                qr.Visible = false;
                openBtn.Visible = false;
                expiryLabel.Visible = false;
                codeLabel.Visible = false;
                sideTitle.Text = L.T("Xong", "Done");
                sideText.Text = L.T("Xem điểm, hạng và gợi ý nâng cấp ở trang Máy của tôi.", "See the score, tier and upgrade tips on the My PC page.");
            }
            else if (st.Expired)
            {
                // On expiry the code and expiry line stay visible next to the warning, while the
                // QR and open button are hidden because the code can no longer be used.
                poll.Stop();
                claimedLabel.Text = L.T("Mã đã hết hạn. Bấm “Quét lại” rồi gửi lại để lấy mã mới.", "The code has expired. Click “Scan again” and send it again for a new code.");
                claimedLabel.ForeColor = Warn;
                claimedLabel.Visible = true;
                qr.Visible = false;
                openBtn.Visible = false;
            }
        }

        /// <summary>
        /// Returns the side panel to its intro state and drops the current code. It does not
        /// re-enable the send button; callers do that.
        /// </summary>
        private void ResetSide()
        {
            // The timer is stopped before the reply is cleared, so no further tick queries the
            // dropped code.
            poll.Stop();
            sent = null;
            sideTitle.Text = L.T("Gắn vào tài khoản", "Link to your account");
            sideText.Text = SideIntro;
            qr.Visible = codeLabel.Visible = expiryLabel.Visible = openBtn.Visible = claimedLabel.Visible = false;
            sendBtn.Text = SendLabel;
        }

        /// <summary>
        /// Builds a flat 44 px button. Primary buttons use the call-to-action blue, the others the
        /// raised colour, each with its own hover and pressed shades.
        /// </summary>
        private static Button MakeButton(string text, bool primary)
        {
            var b = new Button
            {
                Text = text,
                Height = 44,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false,
                BackColor = primary ? Cta : Raised,
                ForeColor = primary ? Color.White : Ink,
                Font = new Font(FontName, 10.5F, FontStyle.Bold),
                Margin = new Padding(0, 0, 10, 0),
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(43, 120, 255) : Color.FromArgb(36, 49, 85);
            b.FlatAppearance.MouseDownBackColor = primary ? Color.FromArgb(19, 93, 230) : Color.FromArgb(18, 27, 51);
            // Disabled buttons get the raised background with faint text, so a disabled primary
            // button loses its blue. Enabling restores the style it was built with.
            b.EnabledChanged += delegate
            {
                b.BackColor = b.Enabled ? (primary ? Cta : Raised) : Raised;
                b.ForeColor = b.Enabled ? (primary ? Color.White : Ink) : Faint;
            };
            return b;
        }

        /// <summary>
        /// A 1 px wide spacer of the given height for the top-down side stack. The empty margin
        /// keeps the spacing exactly h.
        /// </summary>
        private static Control Gap(int h)
        {
            return new Panel { Height = h, Width = 1, Margin = Padding.Empty };
        }

        /// <summary>
        /// Returns host and port from a URL. A string that does not parse as an absolute URI is
        /// returned as given.
        /// </summary>
        private static string Host(string url)
        {
            try { return new Uri(url).Authority; }
            catch { return url; }
        }

        /// <summary>
        /// Opens the URL with the shell's default handler. If that fails, the link is copied to the
        /// clipboard and shown so the user can paste it.
        /// </summary>
        private void Open(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                Clipboard.SetText(url);
                MessageBox.Show(this, L.T("Không mở được trình duyệt. Đã chép đường dẫn, dán vào trình duyệt:\n",
                    "Couldn’t open the browser. The link is copied — paste it into your browser:\n") + url, "jalrarix");
            }
        }

        /// <summary>
        /// Appends one table row. All values go into one wrapping label, one per line, at most 440
        /// px wide.
        /// </summary>
        private void AddRow(string key, List<string> values, Color? color = null)
        {
            var keyLabel = new Label { Text = key, ForeColor = Muted, AutoSize = true, Margin = new Padding(0, 8, 8, 8) };
            // An empty value list shows the Unreadable text instead of a blank cell.
            var valueLabel = new Label { Text = values.Count > 0 ? string.Join(Environment.NewLine, values) : Unreadable };
            // The optional colour applies only when there are values; an unreadable row is always
            // Warn and drawn in a regular rather than bold font.
            valueLabel.ForeColor = values.Count > 0 ? (color ?? Ink) : Warn;
            valueLabel.AutoSize = true;
            valueLabel.MaximumSize = new Size(440, 0);
            valueLabel.Margin = new Padding(0, 8, 0, 8);
            valueLabel.Font = new Font(FontName, 10.5F, values.Count > 0 ? FontStyle.Bold : FontStyle.Regular);
            // The row count grows first, and both labels go into the new last row; this depends on
            // ShowSpec having reset the count to 0.
            specTable.RowCount++;
            specTable.Controls.Add(keyLabel, 0, specTable.RowCount - 1);
            specTable.Controls.Add(valueLabel, 1, specTable.RowCount - 1);
        }
    }
}
