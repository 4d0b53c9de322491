/*
 * Tests the viewer in two ways. LocalStaticServer must serve files under its root with the GLB
 * content type, and answer 404 for missing files and for an encoded path that climbs above the
 * root. MainForm must open an exported archive, point WebView2 at the local server's preview page
 * and remove its extraction folder on close. The form test runs on its own STA thread with a
 * Windows Forms synchronization context, reaches private members by reflection and pumps messages
 * until asynchronous work finishes.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using MidaNex.Viewer;
using Xunit;

namespace MidaNex.Tests.Viewer;

public class ViewerTests
{
    /// <summary>
    /// WebRequest throws WebException for error statuses; the filter turns those into a status with
    /// an empty type and body, while failures with no HTTP response still propagate.
    /// </summary>
    private static (int Status, string Type, string Body) Get(string url)
    {
        try
        {
            using var response = (HttpWebResponse)WebRequest.Create(url).GetResponse();
            using var reader = new StreamReader(response.GetResponseStream()!);
            return ((int)response.StatusCode, response.ContentType, reader.ReadToEnd());
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse failed)
        {
            return ((int)failed.StatusCode, "", "");
        }
    }

    [Fact]
    public void LocalServerServesFilesUnderItsRootOnly()
    {
        var parent = TestFiles.NewDir();
        var root = Path.Combine(parent, "site");
        Directory.CreateDirectory(Path.Combine(root, "preview"));
        File.WriteAllText(Path.Combine(root, "preview", "index.html"), "<title>page</title>");
        File.WriteAllBytes(Path.Combine(root, "model.glb"), new byte[] { 1, 2, 3 });
        File.WriteAllText(Path.Combine(parent, "secret.txt"), "secret");
        using var server = new LocalStaticServer(root);
        var url = server.Start();

        Assert.Equal((200, "model/gltf-binary"), (Get(url + "model.glb").Status, Get(url + "model.glb").Type));
        // The root URL is expected to serve preview/index.html.
        Assert.Equal((200, "<title>page</title>"), (Get(url).Status, Get(url).Body));
        Assert.Equal(404, Get(url + "missing.json").Status);

        // Sent raw, since a client would fold the ".." away before sending.
        using var client = new TcpClient("127.0.0.1", server.Port);
        var stream = client.GetStream();
        // %2F keeps the slash out of client normalisation, and Connection: close makes the server
        // end the stream so that ReadToEnd returns.
        var request = Encoding.ASCII.GetBytes("GET /..%2Fsecret.txt HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: close\r\n\r\n");
        stream.Write(request, 0, request.Length);
        var reply = new StreamReader(stream).ReadToEnd();
        Assert.StartsWith("HTTP/1.1 404", reply);
        // If the reply has no blank line, IndexOf gives -1 and Substring throws.
        Assert.DoesNotContain("secret", reply.Substring(reply.IndexOf("\r\n\r\n", StringComparison.Ordinal)));
    }

    [Fact]
    public void OpeningAnArchiveShowsItsPreview()
    {
        var archive = Path.Combine(TestFiles.NewDir(), "Demo.midaNex");
        Assert.True(TestFiles.ExportDemo(archive).Success);

        OnUiThread(() =>
        {
            using var form = new MainForm();
            form.Show();
            var webView = (WebView2)Field(form, "_webView");
            // CoreWebView2 stays null until the control's asynchronous initialisation completes,
            // which needs messages to be pumped.
            PumpUntil(() => webView.CoreWebView2 != null);

            // Blocking on this task would stall any continuation posted to this thread's context,
            // so messages are pumped until it completes.
            var open = (Task)typeof(MainForm).GetMethod("OpenArchiveAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(form, new object[] { archive })!;
            PumpUntil(() => open.IsCompleted);

            Assert.Contains("Demo Assembly", form.Text);
            var page = Get(webView.CoreWebView2!.Source);
            Assert.StartsWith("http://127.0.0.1:", webView.CoreWebView2.Source);
            Assert.Equal(200, page.Status);
            Assert.Contains("<title>MidaNex Preview</title>", page.Body);

            // The folder is read before Close because closing the form is expected to delete it.
            var extracted = (string)Field(form, "_extractDir");
            form.Close();
            Assert.False(Directory.Exists(extracted));
        });
    }

    private static object Field(object target, string name) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    private static void PumpUntil(Func<bool> done)
    {
        // A 30-second limit turns a hang into a TimeoutException; DoEvents runs queued messages
        // and the short sleep avoids a busy spin.
        var end = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Runs the body on an STA thread with the Windows Forms synchronization context.</summary>
    private static void OnUiThread(Action body)
    {
        // An exception from the body is caught on the worker thread and rethrown on the test
        // thread, where ExceptionDispatchInfo keeps its original stack trace.
        Exception? error = null;
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try { body(); }
            catch (Exception ex) { error = ex; }
        });
        // WebView2 and Windows Forms controls need a single-threaded apartment, and it must be set
        // before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }
}
