/*
 * Builds a DGML dependency graph of CRM workflows, starting from one entity named on the command
 * line. Main parses the arguments and calls TrackEntity, which adds the entity and each of its
 * workflows. TrackWorkflow then recurses through dependent workflows and required components,
 * adding edges for trigger attributes, updated attributes, state changes and custom activity
 * types; a required entity calls TrackEntity again. All of these share the static organization
 * service and one graph, and they reuse vertices through AddOrFind. A Track flag on each entity
 * and workflow vertex stops it from being expanded twice. PostProcessing must run after tracking
 * and before export.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using Microsoft.Xrm.Client;
using QuickGraph;
using Microsoft.Xrm.Sdk;
using CrmWorkflowDependencies.Dependencies;
using System.Linq;
using CrmWorkflowDependencies.Crm.Extension;
using CrmWorkflowDependencies.Crm;

namespace CrmWorkflowDependencies.GraphBuilding
{
    public class Program
    {
        /// <summary>
        /// CmdArguments strips the leading -, -- or / before storing a key, so --etn, -etn and /etn
        /// all set this key. The dictionary lookup is case-sensitive.
        /// </summary>
        const string _paramAnchorEntityName = "etn";
        const string _paramOutputFileName = "ofn";

        /// <summary>
        /// Set once by the static constructor, before Main runs, and shared by every tracking
        /// method.
        /// </summary>
        static IOrganizationService crm;

        static Program()
        {
            // Fails only when the configuration has no connection strings at all. The proxy is
            // then opened by the name CRM_SERVICE.
            DependenciesException.ThrowIf(ConfigurationManager.ConnectionStrings.Count == 0,
                "there must be at least one connection string in configuration file named CRM_SERVICE");
            crm = XrmService.GetOrganizationProxy("CRM_SERVICE");
        }

        static void Main(string[] args)
        {
            try
            {
                CmdArguments arguments = new CmdArguments(args);

                // Count() enumerates the distinct parsed keys, so one or two parameters are
                // accepted and etn must be one of them. For example, "--etn account --ofn a.dgml"
                // passes. Because CmdArguments keeps the first value, a repeated key counts once.
                if (arguments.Count() == 0 || arguments.Count() > 2 || !arguments.HasParam(_paramAnchorEntityName))
                {
                    ShowInfo();
                    // The usage text is printed first, and the exception then lands in the catch
                    // below, so the console still waits for enter.
                    throw new DependenciesException("arguments error");
                }
                string etn = arguments[_paramAnchorEntityName];
                // A bare --etn with no value is stored as "true" by CmdArguments, so this check
                // rejects only an explicitly empty value such as --etn=.
                DependenciesException.ThrowIf(String.IsNullOrEmpty(etn), "etn is null");

                // The default name stamps the current local time into the pattern
                // dependencies-yyyy.MM.dd-HH_mm_ss.dgml.
                string filename = String.Format("dependencies-{0}.dgml", DateTime.Now.ToString("yyyy.MM.dd-HH_mm_ss"));

                // With etn required and at most two keys, only a second key named ofn changes the
                // name. Any other second key is ignored.
                if (arguments.Count() > 1 && arguments.HasParam(_paramOutputFileName))
                {
                    filename = arguments[_paramOutputFileName];
                }

                // The order of the next three calls matters, because PostProcessing expects every
                // vertex to be in the graph already.
                BidirectionalGraph<Vertex, Edge<Vertex>> graph = new BidirectionalGraph<Vertex, Edge<Vertex>>();
                TrackEntity(graph, etn);
                PostProcessing(graph);
                graph.ExportDgml(filename);
                Console.WriteLine("completed, {0}...", filename);
            }
            catch (Exception ex)
            {
                // Every failure lands here and is printed with its stack trace, including argument
                // errors and failures inside the tracking recursion.
                Console.WriteLine();
                Console.WriteLine("====== An error has occured: ");
                Console.WriteLine(ex.ToString());
            }
            Console.WriteLine("press <enter> key to exit...");
            Console.ReadLine();
        }

        static void ShowInfo()
        {
            Console.WriteLine();
            Console.WriteLine("You must specify anchor entity name in arguments like this: ");
            Console.WriteLine("> CrmWorkflowDependencies.GraphBuilding.exe --etn salesorder");
        }

      
        /// <summary>
        /// references graph post processing
        /// </summary>
        /// <param name="graph"></param>
        public static void PostProcessing(BidirectionalGraph<Vertex, Edge<Vertex>> graph)
        {
            // VertexProperty под своим классом сущности
            var properties = graph.Vertices.Where(v => v is VertexProperty);
            foreach (VertexProperty vp in properties)
            {
                // Only properties whose parent is an Entity, PluginAssembly or Workflow get a
                // Contains edge. Any other property is left unattached.
                if (!((vp.Parent != null) && (new[] { 
                    componenttype.Entity, 
                    componenttype.PluginAssembly, 
                    componenttype.Workflow
                }).Contains(vp.Parent.Type)))
                    continue;
                var p = graph.Vertices.FirstOrDefault(v => v.Equals(vp.Parent));
                // TrackWorkflow puts missing parents into the graph so that this lookup, which
                // uses Equals, finds them.
                DependenciesException.ThrowIf(p == null, "VertexProperty parent is null");
                graph.AddEdge(new CategoryEdge(p, "Contains", vp));
            }

            // label for workflow
            var wfs = graph.Vertices.Where(v => v.Type == componenttype.Workflow).ToList();
            foreach (Vertex wf in wfs)
            {
                // The XAML body is dropped first, so it never becomes a label.
                wf.Properties.Remove("xaml");
                foreach (string key in wf.Properties.Keys)
                {
                    // Each remaining property becomes a label vertex, for example a key mode with
                    // value 1 gives "mode: 1".
                    var vp = new VertexProperty(wf, key + ": " + wf.Properties[key], null) { Type = componenttype.WorkflowLabel };
                    vp = (VertexProperty)graph.AddOrFind(vp);
                    graph.AddEdge(new CategoryEdge(wf, "Contains", vp));
                }
            }
        }

        /// <summary>
        /// A simple test of tracking event props source
        /// </summary>
        /// <param name="entityname"></param>
        public static void TrackEntity(BidirectionalGraph<Vertex, Edge<Vertex>> graph, string entityname, params string[] wfnames)
        {
            // build the entity vertex
            Vertex entityVertex = graph.AddOrFind(new Vertex(entityname, null) { Type = componenttype.Entity });
            // Checking and then setting this flag ends the mutual recursion with TrackWorkflow
            // when entities and workflows refer to each other.
            if (entityVertex.Track) return;
            entityVertex.Track = true;

            // retrieve workflows for the entity
            var wfs = crm.RetrieveRegardingWorkflows(entityname, true);

            // The name filter applies only when names are passed. The calls in this file pass
            // none, so every retrieved workflow is tracked.
            var wfEnumerator = wfnames.Length == 0 ?
                wfs.GetEnumerator() :
                wfs.Where(wf => wfnames.Contains((string)wf["name"])).GetEnumerator();

            // The first MoveNext happens here so the do-while starts on a valid item. With names,
            // finding no match is an error; without names, an entity with no workflows keeps just
            // its vertex.
            if (wfnames.Length > 0)
            {
                DependenciesException.ThrowIf(!wfEnumerator.MoveNext(), "не нашелся ни один WF");
            }
            else
            {
                if (!wfEnumerator.MoveNext())
                    return;
            }

            do
            {
                var currentWF = wfEnumerator.Current;
                //当前wf节点，无依赖
                var temp = new Entity();
                // A stub shaped like a dependency record sends the workflow through the same
                // builder and "dependentcomponent" prefix that TrackWorkflow uses for real
                // dependency rows.
                temp["dependentcomponenttype"] = new OptionSetValue((int)componenttype.Workflow);
                temp["dependentcomponentobjectid"] = currentWF.Id;
                var currentWfVertex = crm.BuildVertexFrom(temp, "dependentcomponent");
                graph.AddVertex(currentWfVertex);

                // 递归深度遍历
                TrackWorkflow(graph, currentWF, currentWfVertex, 0, 10);
            } while (wfEnumerator.MoveNext());
        }

        /// <summary>
        /// 遍历deep=10
        /// </summary>
        /// <param name="graph"></param>
        /// <param name="wf"></param>
        /// <param name="currentWf"></param>
        /// <param name="currentLevel"></param>
        /// <param name="maxLevel"></param>
        public static void TrackWorkflow(BidirectionalGraph<Vertex, Edge<Vertex>> graph, Entity wf, Vertex currentWf, int currentLevel, int maxLevel)
        {
            // Depth is incremented on entry. TrackEntity passes 0, so the first call runs at level
            // 1, and with maxLevel 10 the eleventh nested call returns at once. A TrackEntity call
            // made during the recursion starts counting from 0 again.
            currentLevel++;
            if (currentLevel > maxLevel) return;
            // Marking the graph's own instance makes the flag hold for every path that reaches the
            // same workflow.
            currentWf = graph.AddOrFind(currentWf);
            if (currentWf.Track)
                return;
            currentWf.Track = true;

            var dependenciesWFs = crm.RetrieveWorkflowDependencies(wf.Id);
            // 验证所有依赖都是workflow class
            foreach (var d in dependenciesWFs)
            {
                Vertex parentVertex = crm.BuildVertexFrom(d, "dependentcomponent");
                // Each dependency row must describe a workflow; any other component type aborts
                // the run.
                DependenciesException.ThrowIf(componenttype.Workflow != parentVertex.Type, "");
                Guid dependentcomponentobjectid = (Guid)d.Attributes["dependentcomponentobjectid"];
                DependenciesException.ThrowIf(componenttype.Workflow != parentVertex.Type, "зависимости от других WF");
                // The graph's existing instance is used, so edges and the recursive Track check
                // share one node per workflow.
                parentVertex = graph.AddOrFind(parentVertex);
                // edge wf -> currentWf
                graph.AddEdge(new Edge<Vertex>(parentVertex, currentWf));
                // 递归
                TrackWorkflow(graph, crm.FindRecord("workflow", dependentcomponentobjectid), parentVertex, currentLevel, maxLevel);
            }

            //  workflow, custom action
            //  Xaml inner reference Microsoft.Xrm.Sdk.Workflow.dll | MsCrmTools.XrmFramework.dll //Microsoft.Xrm.Extended.Workflow.dll

            #region 自定义操作和程序集
            var qn = currentWf.XamlRetrieveNonMicrosoftAssemblyQN();
            if (qn != null)
            {
                // One ActivityReference property per workflow holds all of its custom activity
                // types. AddOrFind keeps it unique.
                var pAssemblyName = (VertexProperty)graph.AddOrFind(new VertexProperty(currentWf, "ActivityReference", null));
                foreach (var qualifiedName in qn)
                {
                    // Each qualified name must be a plugin type whose parent is a plugin assembly.
                    DependenciesException.ThrowIf(componenttype.PluginType != qualifiedName.Type, "customAction type must be PluginType but '{0}'", qualifiedName.Type);
                    DependenciesException.ThrowIf(qualifiedName.Parent == null, "VertexProperty parent is null");
                    DependenciesException.ThrowIf(componenttype.PluginAssembly != qualifiedName.Parent.Type, "customAction parent must be PluginAssembly, but {0}", qualifiedName.Parent.Type);

                    // The assembly is added so PostProcessing finds the type's parent in the graph
                    // and links the assembly to the type.
                    var assemblyVertex = graph.AddOrFind(qualifiedName.Parent);
                    var typeVertex = graph.AddOrFind(qualifiedName);
                    graph.AddEdge(new MyEdge(pAssemblyName, "AssemblyQualifiedName", typeVertex));
                }
            }
            #endregion

            var requiredcomponents = crm.RetrieveRequiredComponents(wf.Id); //receiver

            // This is a comma-separated attribute list, or null when the workflow vertex has no
            // such property.
            var triggeronupdateattributelist = currentWf.Properties.ContainsKey("triggeronupdateattributelist") ?
                (string)currentWf.Properties["triggeronupdateattributelist"] : null;
            //更新的类型
            var SetEntityProperty = currentWf.XamlRetrieveSetEntityProperty();
            //状态原因 ->")"
            var SetState = currentWf.XamlRetrieveSetState();

            foreach (var r in requiredcomponents)
            {
                var rVertex = crm.BuildVertexFrom(r, "requiredcomponent");
                rVertex = graph.AddOrFind(rVertex);

                #region 增加更新属性，考虑列被重命名情况
                // Suppose the list is "name,telephone1": an attribute aliased telephone1 gets an
                // edge pointing into the workflow. Items are not trimmed, so "name, telephone1"
                // would not match it.
                if (rVertex.Type == componenttype.Attribute)
                {
                    //触发属性
                    if (!String.IsNullOrEmpty(triggeronupdateattributelist) &&
                     triggeronupdateattributelist.Split(',').Contains(rVertex.Alias))
                    {
                        graph.AddEdge(new MyEdge(rVertex, "triggeronupdateattributelist", currentWf));
                    }
                    // Attribute vertices are treated as properties of an entity. The
                    // SetEntityProperty match needs both the alias and the entity alias, so a
                    // same-named attribute on another entity adds no edge.
                    var p = (VertexProperty)rVertex;
                    DependenciesException.ThrowIf(componenttype.Entity != p.Parent.Type, "сущность");
                    var etn = p.Parent.Alias;
                    if (SetEntityProperty.FirstOrDefault(p2 => p2.Alias == rVertex.Alias && p2.Parent.Alias == etn) != null)
                    {//Props
                        graph.AddEdge(new MyEdge(currentWf, "SetEntityProperty", rVertex));
                    }
                }
                else if (rVertex.Type == componenttype.Entity)
                {
                    // A required entity triggers full tracking of that entity's workflows instead
                    // of a direct edge.
                    TrackEntity(graph, rVertex.Alias);
                }
                else
                    graph.AddEdge(new MyEdge(currentWf, rVertex.Type.ToString(), rVertex));
                #endregion

                //statuscode 
                if (rVertex.Type == componenttype.Entity)
                {
                    var etn = rVertex.Alias;
                    // SetState entries are tied to this entity by Equals on their parent.
                    if (SetState.Count(s => s.Parent.Equals(rVertex)) > 0)
                    {
                        var maps = crm.GetStatusValueLabels(etn, "statuscode");
                        DependenciesException.ThrowIf(maps.Count == 0, "");
                        //SetState第1级为entityname, 2 = state, 3 = status
                        foreach (var state in SetState.Where(s => s.Parent.Equals(rVertex)))
                        {
                            // For example, a state alias "2" picks the option with key 2, and its
                            // text becomes the vertex label. First throws if the value is not in
                            // the option set.
                            var csi = maps.First(sl => sl.Key == Convert.ToInt32(state.Alias));
                            var vstatus = (VertexProperty)graph.AddOrFind(state);
                            vstatus.Label = csi.Value;
                            graph.AddEdge(new MyEdge(currentWf, "SetState.Status", vstatus));

                            // The status is re-parented to the graph's own entity vertex, so
                            // PostProcessing attaches it there.
                            vstatus.Parent = rVertex;
                            // One statuscode property per entity, found again by later workflows,
                            // collects every status value set anywhere.
                            var vStatusCode = (VertexProperty)graph.AddOrFind(new VertexProperty(rVertex, "statuscode", "Статус"));
                            graph.AddEdge(new MyEdge(vStatusCode, "StatusValue", vstatus));
                            DependenciesException.ThrowIf(componenttype.Entity != state.Parent.Type, "2ой уровень - сущность");
                        }
                    }
                }

                if (rVertex is VertexProperty)
                {
                    var vp = (VertexProperty)rVertex;
                    if (vp.Parent != null)
                    {
                        // When an equal parent already exists, the reference is kept as it is,
                        // because PostProcessing looks parents up by Equals.
                        var v = graph.Vertices.FirstOrDefault(_v => _v.Equals(vp.Parent));
                        if (v == null)
                            vp.Parent = graph.AddOrFind(vp.Parent);
                    }
                }
            }
        }
    }
}
