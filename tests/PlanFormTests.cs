using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using static MainFormTests;

public class PlanFormTests : IDisposable
{
    private const string Plan = "{\"course_id\":1,\"version\":3,\"updated_utc\":\"x\",\"items\":["
        + "{\"id\":\"a10\",\"session\":\"10\",\"learn_min\":40},"
        + "{\"id\":\"a2\",\"session\":\"2\",\"learn_min\":25,\"practice_min\":5},"
        + "{\"id\":\"a1\",\"session\":\"1\",\"learn_min\":30}]}";

    private readonly string folder = Path.Combine(Path.GetTempPath(), "plan-" + Guid.NewGuid().ToString("N"));

    public PlanFormTests()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    /// <summary>Shows the form and pumps messages until its plan has loaded.</summary>
    private static PlanForm Open(string url, string folder)
    {
        PlanForm form = new PlanForm(1, "t", url, folder);
        form.Show();
        Stopwatch clock = Stopwatch.StartNew();
        while ((Get<DataGridView>(form, "dataGridView1").Rows.Count == 0 || Get<bool>(form, "isLoading")) && clock.ElapsedMilliseconds < 10000)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return form;
    }

    private static string[] Sessions(PlanForm form)
    {
        return Get<DataGridView>(form, "dataGridView1").Rows.Cast<DataGridViewRow>().Select(r => ((PlanForm.PlanRow)r.DataBoundItem).Session).ToArray();
    }

    private PlanForm OpenCached()
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "isatispace_plan.cache.json"), Plan);
        return Open(string.Empty, folder);
    }

    [Fact]
    public void LoadsThePlanFromItsAddressRefreshesItAndKeepsItForWhenTheServerIsGone()
    {
        string newer = Plan.Replace("\"version\":3", "\"version\":4").Replace("]}", ",{\"id\":\"a3\",\"session\":\"3\"}]}");
        Queue<string> answers = new Queue<string>(new[] { Plan, newer });
        System.Net.Sockets.TcpListener probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        HttpListener server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        AsyncCallback answer = null;
        answer = result =>
        {
            HttpListenerContext context = server.EndGetContext(result);
            byte[] body = Encoding.UTF8.GetBytes(answers.Dequeue());
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
            if (answers.Count > 0)
            {
                server.BeginGetContext(answer, null);
            }
        };
        server.BeginGetContext(answer, null);
        using (PlanForm form = Open(url + "c/plan.json", folder))
        {
            Assert.Equal(new[] { "1", "2", "10" }, Sessions(form));

            Get<Button>(form, "refreshButton").PerformClick();
            Stopwatch clock = Stopwatch.StartNew();
            while (Sessions(form).Length != 4 && clock.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.Equal(new[] { "1", "2", "3", "10" }, Sessions(form));
        }
        server.Close();

        using PlanForm offline = Open(url + "c/plan.json", folder);
        Assert.Equal(new[] { "1", "2", "3", "10" }, Sessions(offline));
    }

    [Fact]
    public void MarkingAnItemDoneSavesTheProgressAndAFormWithNoPlanKeepsIt()
    {
        using (PlanForm form = OpenCached())
        {
            DataGridView grid = Get<DataGridView>(form, "dataGridView1");
            grid.Rows[1].Cells["isatispace_done"].Value = true;
            Assert.Contains("\"done\": true", File.ReadAllText(Path.Combine(folder, "isatispace_progress.json")));
        }

        // With neither an address nor a cached plan the form shows no rows; closing it keeps the progress.
        string cache = Path.Combine(folder, "isatispace_plan.cache.json");
        File.Move(cache, cache + ".off");
        using (PlanForm none = new PlanForm(1, "t", string.Empty, folder))
        {
            none.Show();
            PumpUntil(() => Get<Label>(none, "labelStatus").Text == "برنامه‌ای یافت نشد.");
            none.Close();
        }
        File.Move(cache + ".off", cache);

        using PlanForm again = Open(string.Empty, folder);
        Assert.Equal(new[] { false, true, false }, Get<DataGridView>(again, "dataGridView1").Rows.Cast<DataGridViewRow>().Select(r => ((PlanForm.PlanRow)r.DataBoundItem).Done));
    }

    [Fact]
    public void TheNoteButtonEditsTheNoteInTheDialogAndSavesIt()
    {
        using (PlanForm form = OpenCached())
        {
            DataGridView grid = Get<DataGridView>(form, "dataGridView1");
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                MessageDialog dialog = Application.OpenForms.OfType<MessageDialog>().FirstOrDefault();
                if (dialog != null)
                {
                    timer.Stop();
                    Get<TextBox>(dialog, "inputBox").Text = "my note";
                    dialog.DialogResult = DialogResult.OK;
                }
            };
            timer.Start();
            typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(grid, new object[] { new DataGridViewCellEventArgs(grid.Columns["isatispace_note_action"].Index, 0) });
            timer.Dispose();
            Assert.Contains("my note", File.ReadAllText(Path.Combine(folder, "isatispace_progress.json")));
        }

        using PlanForm again = Open(string.Empty, folder);
        Assert.Equal("my note", ((PlanForm.PlanRow)Get<DataGridView>(again, "dataGridView1").Rows[0].DataBoundItem).UserNote);
    }

    [Fact]
    public void PrintingEndsWhenANoteIsTallerThanAPage()
    {
        using PlanForm form = OpenCached();
        ((PlanForm.PlanRow)Get<DataGridView>(form, "dataGridView1").Rows[0].DataBoundItem).UserNote = string.Join(" ", Enumerable.Repeat("note", 3000));
        MethodInfo printPage = typeof(PlanForm).GetMethod("PrintDocument_PrintPage", BindingFlags.Instance | BindingFlags.NonPublic);
        using Bitmap paper = new Bitmap(850, 1100);
        using Graphics graphics = Graphics.FromImage(paper);
        int pages = 0;
        PrintPageEventArgs page;
        do
        {
            page = new PrintPageEventArgs(graphics, new Rectangle(50, 50, 750, 1000), new Rectangle(0, 0, 850, 1100), null);
            printPage.Invoke(form, new object[] { null, page });
            pages++;
        }
        while (page.HasMorePages && pages < 5);
        Assert.Equal(2, pages);
    }

    [Fact]
    public void ExportWritesTheRowsAsCsv()
    {
        string csv = Path.Combine(folder, "out.csv");
        using PlanForm form = OpenCached();
        Get<DataGridView>(form, "dataGridView1").Rows[1].Cells["isatispace_done"].Value = true;
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            // Mono's save dialog is a form: its file name box holds the proposed name.
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "DialogForm");
            if (dialog != null)
            {
                timer.Stop();
                dialog.Controls.OfType<ComboBox>().First(c => c.Text == "isatispace_plan").Text = csv;
                dialog.Controls.OfType<Button>().First(b => b.Text == "Save").PerformClick();
            }
        };
        timer.Start();
        Get<Button>(form, "exportButton").PerformClick();
        timer.Dispose();

        string[] lines = File.ReadAllLines(csv);
        Assert.Equal(4, lines.Length);
        Assert.StartsWith("NO,1,", lines[1]);
        Assert.StartsWith("YES,2,", lines[2]);
        Assert.StartsWith("NO,10,", lines[3]);
    }
}
