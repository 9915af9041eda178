/*
 * Blazor page served at /labels that lists the clients, projects, tasks and activity types kept in
 * the injected LabellingService's catalog, lets the user add one of each, and bulk-loads them from
 * an uploaded CSV. The catalog lists are cached in fields by Load, which runs once at
 * initialization and again after every add or import. BuildRenderTree draws only from those cached
 * lists and from the bound input fields. Each Add handler trims the bound text, calls the matching
 * catalog create method, clears the text and reloads the lists.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using IxleVel.Agent.Core.Labelling;
using IxleVel.LocalApi.Services;
using IxleVel.LocalStore;

namespace IxleVel.LocalApi.Components.Pages
{
    /// <summary>
    /// The nested InteractiveServerRenderModeAttribute below sets the render mode, so the click,
    /// change and file events handled here run on the server.
    /// </summary>
    [global::Microsoft.AspNetCore.Components.Route("/labels")]
    [Labels.InteractiveServerRenderMode]
    public class Labels : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <summary>
        /// Supplied by dependency injection; every read and write on this page goes through its
        /// Catalog property.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.Inject]
        private LabellingService Labelling { get; set; }

        /// <summary>
        /// These start as empty arrays rather than null, so the foreach loops in BuildRenderTree
        /// and the lookup in ProjectDisplay never see null. Load replaces them with the catalog's
        /// current contents.
        /// </summary>
        private IReadOnlyList<Client> _clients = global::System.Array.Empty<Client>();
        private IReadOnlyList<Project> _projects = global::System.Array.Empty<Project>();
        private IReadOnlyList<TaskItem> _tasks = global::System.Array.Empty<TaskItem>();
        private IReadOnlyList<Label> _activityTypes = global::System.Array.Empty<Label>();

        /// <summary>
        /// Each text box writes to its field through an onchange binder. An empty or
        /// whitespace-only value keeps the matching Add button disabled.
        /// </summary>
        private string _newClient = "";
        private string _newProject = "";
        /// <summary>
        /// An empty string here stands for the "(no client)" option, and AddProject converts it to
        /// null. The same holds for _newTaskProjectId and "(no project)".
        /// </summary>
        private string _newProjectClientId = "";
        private bool _newProjectBillable;
        private string _newTask = "";
        private string _newTaskProjectId = "";
        private string _newActivityType = "";
        /// <summary>
        /// Null hides the import summary paragraph. OnImportFile sets it after each attempt,
        /// whether the import succeeds or fails.
        /// </summary>
        private string _importMessage;
        /// <summary>
        /// Empty hides the error list. Only a completed import fills it, from the import result.
        /// </summary>
        private IReadOnlyList<string> _importErrors = global::System.Array.Empty<string>();

        /// <summary>
        /// The sequence numbers are fixed literals per source position and repeat inside loops,
        /// which is what Blazor's diffing expects. Changing them per iteration or reusing one at
        /// two positions would break how it matches frames between renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "IxleVel — labels")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");
            builder.AddMarkupContent(4, "<h1>Clients, projects, tasks and activity types</h1>\n");
            builder.AddMarkupContent(5, "<p class=\"note\">Labels are stored locally only. Client, project and task names never leave this computer.</p>\n\n");

            // Clients
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "panel");
            builder.AddMarkupContent(8, "<h3>Clients</h3>\n    ");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "form-row");
            builder.OpenElement(11, "input");
            builder.AddAttribute(12, "placeholder", "New client name");
            // The value attribute, the onchange binder and SetUpdatesAttributeName together form a
            // two-way bind. The field updates on the change event, not on each keystroke, so the
            // button's disabled state follows only after that event.
            builder.AddAttribute(13, "value", BindConverter.FormatValue(_newClient));
            builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _newClient = value, _newClient));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n        ");
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddClient));
            // The button is disabled for empty or whitespace-only input. AddClient depends on
            // this, because it trims and creates the client without checking the name itself.
            builder.AddAttribute(18, "disabled", string.IsNullOrWhiteSpace(_newClient));
            builder.AddContent(19, "Add client");
            builder.CloseElement();
            builder.CloseElement();
            foreach (var client in _clients)
            {
                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", "pill");
                builder.AddContent(22, client.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n\n");

            // Projects
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "panel");
            builder.AddMarkupContent(26, "<h3>Projects</h3>\n    ");
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "form-row");
            builder.OpenElement(29, "input");
            builder.AddAttribute(30, "placeholder", "New project name");
            builder.AddAttribute(31, "value", BindConverter.FormatValue(_newProject));
            builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _newProject = value, _newProject));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(33, "\n        ");
            builder.OpenElement(34, "select");
            // The client ids of the options below become the bound value. Picking the first option
            // leaves the bound id empty.
            builder.AddAttribute(35, "value", BindConverter.FormatValue(_newProjectClientId));
            builder.AddAttribute(36, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _newProjectClientId = value, _newProjectClientId));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(37, "option");
            builder.AddAttribute(38, "value");
            builder.AddContent(39, "(no client)");
            builder.CloseElement();
            foreach (var client in _clients)
            {
                builder.OpenElement(40, "option");
                builder.AddAttribute(41, "value", client.ClientId);
                builder.AddContent(42, client.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(43, "\n        ");
            builder.OpenElement(44, "label");
            builder.OpenElement(45, "input");
            builder.AddAttribute(46, "type", "checkbox");
            // A checkbox binds through "checked" with a bool binder, so SetUpdatesAttributeName
            // names "checked" instead of "value".
            builder.AddAttribute(47, "checked", BindConverter.FormatValue(_newProjectBillable));
            builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _newProjectBillable = value, _newProjectBillable));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(49, " billable by default");
            builder.CloseElement();
            builder.AddMarkupContent(50, "\n        ");
            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddProject));
            builder.AddAttribute(53, "disabled", string.IsNullOrWhiteSpace(_newProject));
            builder.AddContent(54, "Add project");
            builder.CloseElement();
            builder.CloseElement();
            foreach (var project in _projects)
            {
                builder.OpenElement(55, "span");
                builder.AddAttribute(56, "class", "pill");
                // A project whose client is found in the cached client list shows with the client
                // name as a prefix. See ProjectDisplay.
                builder.AddContent(57, ProjectDisplay(project));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(58, "\n\n");

            // Tasks
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "panel");
            builder.AddMarkupContent(61, "<h3>Tasks</h3>\n    ");
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "form-row");
            builder.OpenElement(64, "input");
            builder.AddAttribute(65, "placeholder", "New task name");
            builder.AddAttribute(66, "value", BindConverter.FormatValue(_newTask));
            builder.AddAttribute(67, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _newTask = value, _newTask));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(68, "\n        ");
            builder.OpenElement(69, "select");
            builder.AddAttribute(70, "value", BindConverter.FormatValue(_newTaskProjectId));
            builder.AddAttribute(71, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _newTaskProjectId = value, _newTaskProjectId));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(72, "option");
            builder.AddAttribute(73, "value");
            builder.AddContent(74, "(no project)");
            builder.CloseElement();
            foreach (var project in _projects)
            {
                builder.OpenElement(75, "option");
                // The project id selected here becomes the task's project in AddTask. An empty
                // value means the task is created without one.
                builder.AddAttribute(76, "value", project.ProjectId);
                builder.AddContent(77, project.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(78, "\n        ");
            builder.OpenElement(79, "button");
            builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddTask));
            builder.AddAttribute(81, "disabled", string.IsNullOrWhiteSpace(_newTask));
            builder.AddContent(82, "Add task");
            builder.CloseElement();
            builder.CloseElement();
            foreach (var task in _tasks)
            {
                builder.OpenElement(83, "span");
                builder.AddAttribute(84, "class", "pill");
                builder.AddContent(85, task.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(86, "\n\n");

            // Activity types
            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "panel");
            builder.AddMarkupContent(89, "<h3>Activity types</h3>\n    ");
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "form-row");
            builder.OpenElement(92, "input");
            builder.AddAttribute(93, "placeholder", "New activity type");
            builder.AddAttribute(94, "value", BindConverter.FormatValue(_newActivityType));
            builder.AddAttribute(95, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _newActivityType = value, _newActivityType));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(96, "\n        ");
            builder.OpenElement(97, "button");
            // AddActivityType normalizes the typed text before storing it, so the pill shown
            // afterwards can differ from what was typed.
            builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddActivityType));
            builder.AddAttribute(99, "disabled", string.IsNullOrWhiteSpace(_newActivityType));
            builder.AddContent(100, "Add activity type");
            builder.CloseElement();
            builder.CloseElement();
            foreach (var activityType in _activityTypes)
            {
                builder.OpenElement(101, "span");
                builder.AddAttribute(102, "class", "pill");
                builder.AddContent(103, activityType.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(104, "\n\n");

            // CSV import
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "panel");
            builder.AddMarkupContent(107, "<h3>Import from CSV</h3>\n    ");
            builder.AddMarkupContent(108,
                "<p class=\"note\">\n        Bulk-load your clients, matters/projects, tasks and activity types from a spreadsheet export.\n" +
                "        One file with a header row: a <code>type</code> column (client, project/matter, task,\n" +
                "        activity_type) and <code>name</code>, plus optional <code>code</code>, <code>client</code>,\n" +
                "        <code>project</code>, <code>billable</code>. Re-importing is safe — existing entries are skipped.\n" +
                "        <a href=\"/api/v1/labels/import-template.csv\">Download a template</a>.\n    </p>\n    ");
            builder.OpenElement(109, "div");
            builder.AddAttribute(110, "class", "form-row");
            // Picking a file raises OnChange, which runs OnImportFile. The accept parameter only
            // filters the browser's file picker.
            builder.OpenComponent<InputFile>(111);
            builder.AddComponentParameter(112, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnImportFile));
            builder.AddComponentParameter(113, "accept", ".csv");
            builder.CloseComponent();
            builder.CloseElement();
            if (_importMessage != null)
            {
                builder.OpenElement(114, "p");
                builder.AddAttribute(115, "class", "note");
                builder.OpenElement(116, "strong");
                builder.AddContent(117, _importMessage);
                builder.CloseElement();
                builder.CloseElement();
            }
            // Each error string from the last import is listed as-is.
            if (_importErrors.Count > 0)
            {
                builder.OpenElement(118, "ul");
                builder.AddAttribute(119, "class", "note");
                foreach (var error in _importErrors)
                {
                    builder.OpenElement(120, "li");
                    builder.AddContent(121, error);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// This loads synchronously, so the cached lists are filled before the first render.
        /// </summary>
        protected override void OnInitialized() => Load();

        /// <summary>
        /// Clears the previous outcome first, so a failed import never shows the last run's counts
        /// or errors. The upload is read whole into one string, with a limit of 5 * 1024 * 1024 =
        /// 5,242,880 bytes. Reading a larger file throws, and the catch turns that into "Import
        /// failed: ...".
        /// </summary>
        private async global::System.Threading.Tasks.Task OnImportFile(InputFileChangeEventArgs e)
        {
            _importMessage = null;
            _importErrors = global::System.Array.Empty<string>();
            try
            {
                await using var stream = e.File.OpenReadStream(maxAllowedSize: 5 * 1024 * 1024);
                using var reader = new global::System.IO.StreamReader(stream);
                var csv = await reader.ReadToEndAsync();
                // The CSV text is parsed and written into the catalog by LabelCsvImport.Import.
                // The result carries the per-kind counts, the skipped count and the error strings
                // shown below.
                var result = LabelCsvImport.Import(Labelling.Catalog, csv);
                // The noun is pluralized from Created. For example, 1 gives "1 entry", while 0 or
                // 3 give "entries".
                _importMessage =
                    $"Imported {result.Created} entr{(result.Created == 1 ? "y" : "ies")} " +
                    $"({result.Clients} clients, {result.Projects} projects, {result.Tasks} tasks, {result.ActivityTypes} activity types); {result.Skipped} already existed.";
                _importErrors = result.Errors;
                // Reloads only on success, so the new entries appear as pills and as options in
                // the select lists.
                Load();
            }
            catch (global::System.Exception ex)
            {
                // On failure the error list stays empty, because it was cleared above, and the
                // cached lists are not reloaded.
                _importMessage = "Import failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Makes four separate catalog reads. Every mutation on this page calls this afterwards,
        /// because the cached lists are never updated in place.
        /// </summary>
        private void Load()
        {
            _clients = Labelling.Catalog.GetClients();
            _projects = Labelling.Catalog.GetProjects();
            _tasks = Labelling.Catalog.GetTasks();
            _activityTypes = Labelling.Catalog.GetLabels(LabelKind.ActivityType);
        }

        /// <summary>
        /// Does a linear search of the cached clients for each project. A null or unknown ClientId
        /// finds nothing and yields the bare project name. For example, a project "Audit" whose
        /// client is "North" shows as "North › Audit".
        /// </summary>
        private string ProjectDisplay(Project project)
        {
            var client = _clients.FirstOrDefault(c => c.ClientId == project.ClientId);
            return client != null ? client.Name + " › " + project.Name : project.Name;
        }

        private void AddClient()
        {
            // The code is always null from this form. Only the CSV import path can pass other
            // values.
            Labelling.Catalog.CreateClient(_newClient.Trim(), code: null);
            _newClient = "";
            Load();
        }

        private void AddProject()
        {
            // An empty selected client id becomes null, so "(no client)" creates a project with no
            // client. The billable checkbox value is passed as the project's billable default.
            Labelling.Catalog.CreateProject(
                _newProject.Trim(),
                string.IsNullOrEmpty(_newProjectClientId) ? null : _newProjectClientId,
                code: null,
                isBillableDefault: _newProjectBillable);
            // Only the name is cleared. The selected client and the billable flag carry over to
            // the next project.
            _newProject = "";
            Load();
        }

        private void AddTask()
        {
            // As with projects, an empty selected project id becomes null. The external reference
            // is always null from this form.
            Labelling.Catalog.CreateTask(
                _newTask.Trim(),
                string.IsNullOrEmpty(_newTaskProjectId) ? null : _newTaskProjectId,
                externalRef: null);
            // Only the name is cleared; the selected project stays for the next task.
            _newTask = "";
            Load();
        }

        private void AddActivityType()
        {
            // The name is trimmed, lowercased, and each space is replaced by an underscore. For
            // example, " Client Call " becomes "client_call", and "Client  Call" with two spaces
            // becomes "client__call". Only space characters are replaced, so a tab inside the name
            // stays as-is.
            Labelling.Catalog.CreateActivityTypeLabel(_newActivityType.Trim().ToLowerInvariant().Replace(' ', '_'));
            _newActivityType = "";
            Load();
        }

        /// <summary>
        /// Used as the [Labels.InteractiveServerRenderMode] attribute on this class. It returns
        /// RenderMode.InteractiveServer as the page's render mode.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
