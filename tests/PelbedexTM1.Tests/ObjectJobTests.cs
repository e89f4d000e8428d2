/*
 * Tests processes, sandboxes, cell annotations and application documents on a logged-in Plan
 * instance, and uses New Plan where the server version changes behavior. xUnit builds a new object
 * per test, so each test gets its own server and login from the constructor, and every change it
 * makes is gone when Dispose stops that server. Results are read by blocking on tasks, so failures
 * arrive wrapped in AggregateException unless a method throws directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Pelbedex.TM1.API;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    public class ObjectJobTests : IDisposable
    {
        /// <summary>
        /// Path of the document whose content the server returns as "hello".
        /// </summary>
        private const string Report = "Contents('Applications')/Contents('Reports')/Contents('Report.blob')";

        private readonly ArcStub _stub = new ArcStub();
        private readonly Instance _plan;

        public ObjectJobTests()
        {
            _plan = _stub.Login();
        }

        public void Dispose()
        {
            _stub.Dispose();
        }

        private static List<ExecuteProcessParameter> Parameters(params string[] pairs)
        {
            // Consecutive strings form name and value pairs: ("pRegion", "West", "pValue", "42")
            // gives two parameters, and the integer division drops an odd last string.
            return Enumerable.Range(0, pairs.Length / 2).Select(i => new ExecuteProcessParameter { Name = pairs[2 * i], Value = pairs[2 * i + 1] }).ToList();
        }

        [Fact]
        public void ProcessesRunAndAFailureReturnsItsLog()
        {
            Assert.Equal(new[] { "Set Amount", "Fail" }, _plan.GetProcesses().Result.Select(x => x.Name));
            Assert.Equal("pValue", _plan.GetProcess("Set Amount").Result.Parameters[1].Name);

            // The run writes pValue into the pRegion cell of Budget Amount, which reads back as
            // 42.
            var done = _plan.ExecuteProcess("Set Amount", Parameters("pRegion", "West", "pValue", "42")).Result;
            Assert.Equal(ProcessExecuteStatusCode.CompletedSuccessfully, done.ProcessExecuteStatusCode);
            Assert.Equal(42d, ArcStub.Read(_plan, "Budget", "West", "Amount"));

            // An aborted run returns its error log, and its text matches a separate fetch by
            // filename.
            var failed = _plan.ExecuteProcess("Fail", Parameters("pReason", "budget closed")).Result;
            Assert.Equal(ProcessExecuteStatusCode.Aborted, failed.ProcessExecuteStatusCode);
            Assert.Contains("budget closed", failed.ErrorLogFile.Content);
            Assert.Equal(failed.ErrorLogFile.Content, _plan.GetErrorLog(failed.ErrorLogFile.Filename).Result);
        }

        [Fact]
        public void SandboxIsKeptApartFromBaseUntilPublished()
        {
            // Draft already exists on the server, so creating Trial makes two sandboxes.
            _plan.CreateSandbox("Trial").Wait();
            Assert.Equal(new[] { "Draft", "Trial" }, _plan.GetSandboxes().Result.Select(x => x.Name));

            _plan.Sandbox = "Trial";
            _plan.UpdateCubeCell(ArcStub.Cell(_plan, "Budget", 70, "East", "Amount")).Wait();
            // Merging copies Trial's 70 into Draft; resetting Draft then brings it back to the
            // base value 3.
            _plan.MergeSandbox("Trial", "Draft").Wait();
            _plan.Sandbox = "Draft";
            Assert.Equal(70d, ArcStub.Read(_plan, "Budget", "East", "Amount"));
            _plan.ResetSandbox("Draft").Wait();
            Assert.Equal(3d, ArcStub.Read(_plan, "Budget", "East", "Amount"));

            _plan.Sandbox = "Trial";
            _plan.UpdateCubeCell(ArcStub.Cell(_plan, "Budget", 80, "East", "Amount")).Wait();
            // Null leaves the sandbox, so reads see base values until Trial is published.
            _plan.Sandbox = null;
            Assert.Equal(3d, ArcStub.Read(_plan, "Budget", "East", "Amount"));
            _plan.PublishSandbox("Trial").Wait();
            Assert.Equal(80d, ArcStub.Read(_plan, "Budget", "East", "Amount"));

            _plan.DeleteSandbox("Trial").Wait();
            Assert.Equal("Draft", _plan.GetSandboxes().Result.Single().Name);
        }

        [Fact]
        public void AnnotationsOfACell()
        {
            var cell = ArcStub.Cell(_plan, "Budget", null, "East", "Amount");

            // Budget is not yet an annotation context: the first attempt gets 404 and is retried.
            var created = _plan.CreateCellAnnotation(cell, "look here").Result;
            Assert.Equal("look here", _plan.GetCellAnnotations(cell).Result.Single().CommentValue);
            Assert.True(_plan.ExecuteMDX(_plan.BuildMDX("Budget", "East", "Amount")).Result.Cells[0].Annotated);
            Assert.Equal("look here", _plan.GetCellAnnotationById("Budget", created.ID).Result["commentValue"]);

            Assert.Equal("seen", _plan.UpdateCellAnnotation(created.ID, "seen").Result.CommentValue);
            _plan.DeleteCellAnnotation(created.ID).Wait();
            // With its only annotation deleted, reading East's annotations throws rather than
            // returning an empty list.
            Assert.ThrowsAny<Exception>(() => _plan.GetCellAnnotations(cell).Wait());
            // West holds an annotation of its own from the server's model.
            Assert.Equal("checked", _plan.GetCellAnnotations(ArcStub.Cell(_plan, "Budget", null, "West", "Amount")).Result.Single().CommentValue);

            var v12 = _stub.Login("New Plan");
            var quoted = ArcStub.Cell(v12, "Stock", null, "B's \"Side\"");
            // The element name with quotes must survive escaping on New Plan.
            v12.CreateCellAnnotation(quoted, "quoted").Wait();
            Assert.Equal("quoted", v12.GetCellAnnotations(quoted).Result.Single().CommentValue);
        }

        [Fact]
        public void DocumentsReadAndDownload()
        {
            var tree = _plan.GetApplications().Result;
            Assert.Equal("Report.blob", tree.Contents.Single().Contents.Single().ID);
            Assert.Equal("Report", _plan.GetApplications(new[] { "Applications", "Reports" }).Result.Contents.Single().Name);
            Assert.Equal("Report.blob", _plan.GetApplication(new[] { "Applications", "Reports", "Report" }).Result.Document.ID);
            Assert.NotNull(_plan.GetApplicationMetadata(Report).Result.LastUpdated);
            Assert.Equal("hello", Encoding.UTF8.GetString(_plan.DownloadApplicationBytes(Report)));

            var file = Path.GetTempFileName();
            // DownloadApplication writes the content to a file path; Download takes a full URL to
            // the same content.
            _plan.DownloadApplication(Report, file);
            Assert.Equal("hello", File.ReadAllText(file));
            _plan.Download(_stub.Server.Url + "/Plan/" + Report + "/Document/Content", file);
            Assert.Equal("hello", File.ReadAllText(file));
            // A missing document throws APIException directly, not wrapped, and the file keeps its
            // earlier content.
            Assert.Throws<APIException>(() => _plan.DownloadApplication(Report.Replace("Report.blob", "Gone.blob"), file));
            Assert.Equal("hello", File.ReadAllText(file));
            File.Delete(file);
        }

        [Fact]
        public void DocumentsUploadRenameAndDelete()
        {
            // All 256 byte values, so any text conversion of the upload would show in the
            // comparison.
            var data = Enumerable.Range(0, 256).Select(x => (byte)x).ToArray();
            Assert.Equal("Plan.blob", _plan.CreateApplication("Reports", "Plan").Result.ID);
            var plan = "Contents('Applications')/Contents('Reports')/Contents('Plan.blob')";

            // The same document is addressed three ways: a backslash Path, a folder URL with the
            // name, and the full Contents path.
            _plan.UpdateApplication(new Content { Path = "Reports\\Plan" }, null, data).Wait();
            Assert.Equal(data, _plan.DownloadApplicationBytes(plan));
            _plan.UpdateApplication(new Content { URL = "/Contents('Reports')" }, "Plan", data.Reverse().ToArray()).Wait();
            // Reversing makes the second upload differ from the first, so the check proves it
            // overwrote.
            Assert.Equal(data.Reverse(), _plan.DownloadApplicationBytes(plan));
            _plan.UpdateApplication(plan, data).Wait();
            _plan.UpdateApplicationDocument(new Content { URL = "/Contents('Reports')" }, new Content { ID = "Plan.blob" }, new byte[] { 1 }).Wait();
            Assert.Equal(new byte[] { 1 }, _plan.DownloadApplicationBytes(plan));

            // A private document is created with isPrivate and is deleted through PrivateContents.
            var secret = _plan.CreateApplication(new Content { URL = "/Contents('Reports')", isPrivate = true }, "Secret").Result;
            _plan.DeleteApplication2("Contents('Applications')/Contents('Reports')/PrivateContents('" + secret.ID + "')").Wait();

            Assert.Equal("Budget", _plan.RenameApplication(plan, "Budget").Result.Name);
            // Delete takes a backslash path with the .blob ID, and afterwards only Report is left.
            _plan.DeleteApplication("Applications\\Reports\\Budget.blob").Wait();
            Assert.Equal(new[] { "Report" }, _plan.GetApplications(new[] { "Applications", "Reports" }).Result.Contents.Select(x => x.Name));
        }

        [Fact]
        public void DocumentIdsFollowTheServerVersion()
        {
            var v12 = _stub.Login("New Plan");

            // Plan adds .blob to document IDs; New Plan uses the plain name.
            Assert.Equal("Sheet.blob", _plan.ApplicationDocumentId("Sheet"));
            Assert.Equal("Sheet", v12.ApplicationDocumentId("Sheet"));
            Assert.Equal("Report", v12.GetApplication(new[] { "Applications", "Reports", "Report" }).Result.ID);
            Assert.Equal("Sheet", v12.CreateApplication("Reports", "Sheet").Result.ID);
        }
    }
}
