/*
 * Runs the built program under mono against the sample organization, then checks what it prints
 * and the DGML file it writes; CmdArguments is also tested directly. Root and Run work together:
 * Run starts the executable from the test output folder but with the checkout root as its working
 * directory. As a result, relative paths given on the command line and in the program's
 * configuration resolve from that root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CrmWorkflowDependencies.GraphBuilding;
using Xunit;

namespace CrmWorkflowDependencies.Tests
{
    public class GraphBuildingTests
    {
        /// <summary>
        /// DGML elements live in this namespace, so every lookup by element name must include it.
        /// </summary>
        static readonly XNamespace Dgml = "http://schemas.microsoft.com/vs/2009/dgml";
        const string OrderCreated = "33333333-0000-0000-0000-000000000001";
        const string ApproveOrder = "33333333-0000-0000-0000-000000000002";

        static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The root of the checkout, where the program's App.config finds the sample organization.
        /// </summary>
        static string Root
        {
            get
            {
                var root = Output;
                // Climbs one folder at a time until it finds one holding stubs; at the file-system
                // root GetDirectoryName gives null, and Path.Combine then throws, which fails the
                // test.
                while (!Directory.Exists(Path.Combine(root, "stubs")))
                    root = Path.GetDirectoryName(root);
                return root;
            }
        }

        /// <summary>
        /// Runs the program under mono from the root of the checkout and returns what it prints.
        /// </summary>
        static string Run(string arguments)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Output, "CrmWorkflowDependencies.GraphBuilding.exe") + "\" " + arguments)
            {
                WorkingDirectory = Root,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (var program = Process.Start(start))
            {
                // Closing standard input means any read of input by the program sees end of stream
                // instead of waiting forever.
                program.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full pipe buffer cannot block
                // the program while the test waits on it.
                var output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void DependencyGraphOfEntityIsWrittenAsDgml()
        {
            var file = Path.Combine(Output, "salesorder.dgml");
            // Deleting the file first makes the load below fail if the program writes nothing,
            // rather than reading a file left by an earlier run.
            File.Delete(file);
            // Strips the root and its separator; for example, root /src and file
            // /src/bin/salesorder.dgml give bin/salesorder.dgml, which the program resolves from
            // its working directory.
            var relative = file.Substring(Root.Length + 1);

            Assert.Contains("completed, " + relative + "...", Run("--etn salesorder --ofn " + relative));

            var graph = XDocument.Load(file);
            // ToDictionary throws on a repeated Id, so this also requires every node id to be
            // unique.
            var nodes = graph.Descendants(Dgml + "Node").ToDictionary(n => (string)n.Attribute("Id"));
            Func<string, string, string, bool> link = (source, target, category) => graph.Descendants(Dgml + "Link").Any(l =>
                (string)l.Attribute("Source") == source && (string)l.Attribute("Target") == target && (string)l.Attribute("Category") == category);

            Assert.Equal(new[] { "Account deactivated", "Approve order", "Order created" },
                nodes.Values.Where(n => (string)n.Attribute("Category") == "Workflow").Select(n => (string)n.Attribute("Label")).OrderBy(l => l));
            Assert.Equal("Entity", (string)nodes["salesorder"].Attribute("Category"));
            Assert.True(link("salesorder", "salesorder.description", "Contains"));
            Assert.True(link(OrderCreated, "salesorder.discountpercentage", "Workflow -> Attribute"));
            Assert.Equal("Inactive", (string)nodes["account.2"].Attribute("Label"));
            Assert.True(link(OrderCreated, "account.2", "Workflow -> AttributePicklistValue"));
            Assert.True(link("account.statuscode", "account.2", "Attribute -> AttributePicklistValue"));
            var activity = "Contoso.Workflow.Discounts.Contoso.Workflow.Discounts.ApplyDiscount";
            Assert.Equal("PluginType", (string)nodes[activity].Attribute("Category"));
            Assert.True(link("Contoso.Workflow.Discounts", activity, "Contains"));
            Assert.True(link(OrderCreated, ApproveOrder, "Workflow -> Workflow"));
            Assert.True(link(OrderCreated, OrderCreated + ".triggeroncreate: True", "Contains"));
        }

        [Fact]
        public void WrongArgumentsPrintUsage()
        {
            var output = Run("");
            Assert.Contains("You must specify anchor entity name", output);
            Assert.Contains("arguments error", output);

            Assert.Contains("etn is null", Run("--etn \"\""));
        }

        [Fact]
        public void ArgumentsAreReadInEachForm()
        {
            // Covers the single-dash, double-dash and slash-colon forms, a quoted value, and a
            // trailing name with no value, which reads as true.
            var arguments = new CmdArguments(new[] { "-etn", "salesorder", "--ofn", "out.dgml", "/url:\"http://host:80\"", "--flag" });

            Assert.Equal(4, arguments.Count());
            Assert.Equal("salesorder", arguments["etn"]);
            Assert.Equal("out.dgml", arguments["ofn"]);
            Assert.Equal("http://host:80", arguments["url"]);
            Assert.Equal("true", arguments["flag"]);
        }
    }
}
