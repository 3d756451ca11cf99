#pragma warning disable 1591

namespace SelriTo.Dashboard.Pages
{
    #line hidden
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Routing;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.AspNetCore.Components.Web.Virtualization;
    using Microsoft.AspNetCore.Components.WebAssembly.Http;
    using Microsoft.JSInterop;
    using SelriTo.Dashboard;
    using SelriTo.Dashboard.Services;
    using SelriTo.Dashboard.Models;
    using SelriTo.Dashboard.Pages;
    [global::Microsoft.AspNetCore.Authorization.AuthorizeAttribute()]
    [global::Microsoft.AspNetCore.Authorization.AuthorizeAttribute(Policy="perm:departments.manage")]
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/departments")]
    public partial class Departments : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(2, "Departments - SelriTo Admin");
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(3, "\r\n\r\n");
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "page-header");
            __builder.AddMarkupContent(6, "<h1 class=\"h3\">Departments</h1>");
#nullable restore
             if (IsAdmin)
            {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(7, "button");
            __builder.AddAttribute(8, "class", "btn btn-primary btn-sm");
            __builder.AddAttribute(9, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
                                                      ShowAddForm

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(10, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" style=\"vertical-align: -2px; margin-right: 4px;\"><line x1=\"12\" y1=\"5\" x2=\"12\" y2=\"19\"></line><line x1=\"5\" y1=\"12\" x2=\"19\" y2=\"12\"></line></svg>\r\n            Add Department\r\n        ");
            __builder.CloseElement();
#nullable restore
            }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(11, "\r\n\r\n");
            __builder.AddMarkupContent(12, "<p class=\"text-muted mb-2\" style=\"font-size: .85rem; max-width: 900px;\" data-section=\"departments-vs-teams\">\r\n    Departments are what visitors choose in the chat widget, and they route the live queue to their agents. To group agents\r\n    behind the scenes - hand conversations to a group, filter and report by it, auto-assign from it - use <a href=\"teams\">Teams</a>.\r\n</p>");
#nullable restore
 if (_errorMessage != null)
{

#line default
#line hidden
#nullable disable
            __builder.OpenElement(13, "div");
            __builder.AddAttribute(14, "class", "alert alert-danger d-flex align-items-center gap-2");
            __builder.AddAttribute(15, "role", "alert");
            __builder.AddMarkupContent(16, "<svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><circle cx=\"12\" cy=\"12\" r=\"10\"></circle><line x1=\"15\" y1=\"9\" x2=\"9\" y2=\"15\"></line><line x1=\"9\" y1=\"9\" x2=\"15\" y2=\"15\"></line></svg>\r\n        ");
            __builder.OpenElement(17, "div");
            __builder.AddMarkupContent(18, "<strong>Error:</strong> ");
            __builder.AddContent(19, 
#nullable restore
                 _errorMessage

#line default
#line hidden
#nullable disable
            );
            __builder.AddMarkupContent(20, "\r\n            ");
            __builder.OpenElement(21, "button");
            __builder.AddAttribute(22, "class", "btn btn-sm btn-outline-danger ms-2");
            __builder.AddAttribute(23, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
                                                                 Reload

#line default
#line hidden
#nullable disable
            ));
            __builder.AddContent(24, "Retry");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
}

#line default
#line hidden
#nullable disable
#nullable restore
 if (_showForm && IsAdmin)
{

#line default
#line hidden
#nullable disable
            __builder.OpenElement(25, "div");
            __builder.AddAttribute(26, "class", "card mb-3");
            __builder.OpenElement(27, "div");
            __builder.AddAttribute(28, "class", "card-body");
            __builder.OpenElement(29, "h2");
            __builder.AddAttribute(30, "class", "h5 mb-3");
            __builder.AddContent(31, 
#nullable restore
                         _editingDept != null ? "Edit Department" : "Add New Department"

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddMarkupContent(32, "\r\n            ");
            __builder.OpenElement(33, "div");
            __builder.AddAttribute(34, "class", "row g-3");
            __builder.OpenElement(35, "div");
            __builder.AddAttribute(36, "class", "col-md-6");
            __builder.AddMarkupContent(37, "<label for=\"departments-department-name\" class=\"form-label\">Department Name <span style=\"color: #dc3545;\">*</span></label>\r\n                    ");
            __builder.OpenElement(38, "input");
            __builder.AddAttribute(39, "id", "departments-department-name");
            __builder.AddAttribute(40, "type", "text");
            __builder.AddAttribute(41, "class", "form-control");
            __builder.AddAttribute(42, "placeholder", "e.g. Sales Support");
            __builder.AddAttribute(43, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
                                                                                                                                   _formName

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(44, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _formName = __value, _formName));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(45, "\r\n                ");
            __builder.OpenElement(46, "div");
            __builder.AddAttribute(47, "class", "col-md-6");
            __builder.AddMarkupContent(48, "<label for=\"departments-description\" class=\"form-label\">Description</label>\r\n                    ");
            __builder.OpenElement(49, "input");
            __builder.AddAttribute(50, "id", "departments-description");
            __builder.AddAttribute(51, "type", "text");
            __builder.AddAttribute(52, "class", "form-control");
            __builder.AddAttribute(53, "placeholder", "Optional description");
            __builder.AddAttribute(54, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
                                                                                                                                    _formDesc

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(55, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _formDesc = __value, _formDesc));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
                       if (_formError != null)
                      {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(56, "div");
            __builder.AddAttribute(57, "class", "alert alert-danger mt-3 mb-0 py-2");
            __builder.AddContent(58, 
#nullable restore
                     _formError

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
#nullable restore
                      }

#line default
#line hidden
#nullable disable
            __builder.OpenElement(59, "div");
            __builder.AddAttribute(60, "class", "d-flex gap-2 mt-3");
            __builder.OpenElement(61, "button");
            __builder.AddAttribute(62, "class", "btn btn-primary btn-sm");
            __builder.AddAttribute(63, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
                                                      SaveDepartment

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(64, "disabled", 
#nullable restore
                         _saving

#line default
#line hidden
#nullable disable
            );
#nullable restore
                         if (_saving)
                        {

#line default
#line hidden
#nullable disable
            __builder.AddMarkupContent(65, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
#nullable restore
                        }

#line default
#line hidden
#nullable disable
            __builder.AddContent(66, 
#nullable restore
                         _editingDept != null ? "Update" : "Create"

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddMarkupContent(67, "\r\n                ");
            __builder.OpenElement(68, "button");
            __builder.AddAttribute(69, "class", "btn btn-outline-secondary btn-sm");
            __builder.AddAttribute(70, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
                                                       CancelForm

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(71, "disabled", 
#nullable restore
                                                                                      _saving

#line default
#line hidden
#nullable disable
            );
            __builder.AddContent(72, "Cancel");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
}

#line default
#line hidden
#nullable disable
#nullable restore
 if (_departments == null && _errorMessage == null)
{

#line default
#line hidden
#nullable disable
            __builder.AddMarkupContent(73, "<div class=\"text-center py-5\"><div class=\"spinner-border text-success\" role=\"status\"></div>\r\n        <p class=\"text-muted mt-2\">Loading departments...</p></div>");
#nullable restore
}
else if (_departments != null && _departments.Count == 0)
{

#line default
#line hidden
#nullable disable
            __builder.AddMarkupContent(74, "<div class=\"card\"><div class=\"empty-state\"><svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\"><path d=\"M2 3h6a4 4 0 0 1 4 4v14a3 3 0 0 0-3-3H2z\"></path><path d=\"M22 3h-6a4 4 0 0 0-4 4v14a3 3 0 0 1 3-3h7z\"></path></svg>\r\n            <h2 class=\"h5\">No departments configured</h2>\r\n            <p>Click \"Add Department\" to create your first department.</p></div></div>");
#nullable restore
}
else if (_departments != null)
{

#line default
#line hidden
#nullable disable
            __builder.OpenElement(75, "div");
            __builder.AddAttribute(76, "class", "row g-3");
#nullable restore
     foreach (var dept in _departments)
    {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(77, "div");
            __builder.AddAttribute(78, "class", "col-md-6");
            __builder.OpenElement(79, "div");
            __builder.AddAttribute(80, "class", "card");
            __builder.OpenElement(81, "div");
            __builder.AddAttribute(82, "class", "card-body");
            __builder.OpenElement(83, "div");
            __builder.AddAttribute(84, "class", "d-flex justify-content-between align-items-start mb-2");
            __builder.OpenElement(85, "div");
            __builder.OpenElement(86, "h2");
            __builder.AddAttribute(87, "class", "h5 mb-1");
            __builder.AddAttribute(88, "style", "font-size: 1rem;");
            __builder.AddContent(89, 
#nullable restore
                                            dept.DepartmentName

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
#nullable restore
                          if (!string.IsNullOrEmpty(dept.DepartmentDesc))
                        {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(90, "p");
            __builder.AddAttribute(91, "class", "text-muted mb-0");
            __builder.AddAttribute(92, "style", "font-size: .85rem;");
            __builder.AddContent(93, 
#nullable restore
                                                             dept.DepartmentDesc

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
#nullable restore
                        }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(94, "\r\n                            ");
            __builder.OpenElement(95, "div");
            __builder.AddAttribute(96, "class", "d-flex align-items-center gap-2");
            __builder.OpenElement(97, "span");
            __builder.AddAttribute(98, "class", "badge");
            __builder.AddAttribute(99, "style", "background: #f1f5f9; color: #475569;");
            __builder.AddContent(100, 
#nullable restore
                                                                                       dept.Agents.Count

#line default
#line hidden
#nullable disable
            );
            __builder.AddContent(101, " agent");
            __builder.AddContent(102, 
#nullable restore
                                                                                                                dept.Agents.Count != 1 ? "s" : ""

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
#nullable restore
                             if (IsAdmin)
                            {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(103, "button");
            __builder.AddAttribute(104, "class", "btn btn-sm btn-outline-secondary");
            __builder.AddAttribute(105, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
                                                       () => EditDepartment(dept)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(106, "title", "Edit");
            __builder.AddMarkupContent(107, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M11 4H4a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h14a2 2 0 0 0 2-2v-7\"></path>\r\n                                            <path d=\"M18.5 2.5a2.121 2.121 0 0 1 3 3L12 15l-4 1 1-4 9.5-9.5z\"></path></svg>");
            __builder.CloseElement();
            __builder.AddMarkupContent(108, "\r\n                                    ");
            __builder.OpenElement(109, "button");
            __builder.AddAttribute(110, "class", "btn btn-sm btn-outline-danger");
            __builder.AddAttribute(111, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
                                                                                                              () => ConfirmDelete(dept)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(112, "title", "Delete");
            __builder.AddMarkupContent(113, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><polyline points=\"3 6 5 6 21 6\"></polyline><path d=\"M19 6l-1 14a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2L5 6\"></path>\r\n                                            <path d=\"M10 11v6\"></path><path d=\"M14 11v6\"></path><path d=\"M9 6V3h6v3\"></path></svg>");
            __builder.CloseElement();
#nullable restore
                            }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
                         if (dept.Agents.Count > 0)
                        {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(114, "div");
            __builder.AddAttribute(115, "class", "d-flex flex-wrap gap-1 mt-2");
#nullable restore
                             foreach (var agent in dept.Agents)
                            {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(116, "span");
            __builder.AddAttribute(117, "class", "badge");
            __builder.AddAttribute(118, "style", "background: #e8f5e0; color: #3f6212; cursor: " + (
#nullable restore
                                                                     IsAdmin ? "pointer" : "default"

#line default
#line hidden
#nullable disable
            ) + ";");
            __builder.AddAttribute(119, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
                                                                                                                  () => RemoveAgentFromDept(dept.DepartmentId, agent)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(120, "title", 
#nullable restore
                                                                                                                                                                      IsAdmin ? "Click to remove" : null

#line default
#line hidden
#nullable disable
            );
            __builder.AddContent(121, 
#nullable restore
                                          agent

#line default
#line hidden
#nullable disable
            );
            __builder.AddMarkupContent(122, " &times;\r\n                                    ");
            __builder.CloseElement();
#nullable restore
                            }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
                        }

#line default
#line hidden
#nullable disable
#nullable restore
                         if (IsAdmin)
                        {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(123, "div");
            __builder.AddAttribute(124, "class", "mt-2");
            __builder.OpenElement(125, "div");
            __builder.AddAttribute(126, "class", "input-group input-group-sm");
            __builder.AddAttribute(127, "style", "max-width: 280px;");
            __builder.OpenElement(128, "input");
            __builder.AddAttribute(129, "type", "text");
            __builder.AddAttribute(130, "class", "form-control");
            __builder.AddAttribute(131, "placeholder", "Agent login name");
            __builder.AddAttribute(132, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
                                                                                                     _addAgentInputs[dept.DepartmentId]

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(133, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _addAgentInputs[dept.DepartmentId] = __value, _addAgentInputs[dept.DepartmentId]));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(134, "\r\n                                    ");
            __builder.OpenElement(135, "button");
            __builder.AddAttribute(136, "class", "btn btn-outline-success");
            __builder.AddAttribute(137, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
                                                 () => AddAgentToDept(dept.DepartmentId)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(138, "title", "Add agent");
            __builder.AddMarkupContent(139, "\r\n                                        + Add\r\n                                    ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
                        }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
    }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
}

#line default
#line hidden
#nullable disable
#nullable restore
 if (_deletingDept != null && IsAdmin)
{

#line default
#line hidden
#nullable disable
            __builder.OpenElement(140, "div");
            __builder.AddAttribute(141, "style", "position: fixed; inset: 0; background: rgba(0,0,0,.4); z-index: 1050; display: flex; align-items: center; justify-content: center;");
            __builder.AddAttribute(142, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
                                                                                                                             CancelDelete

#line default
#line hidden
#nullable disable
            ));
            __builder.OpenElement(143, "div");
            __builder.AddAttribute(144, "class", "card");
            __builder.AddAttribute(145, "style", "max-width: 400px; width: 90%;");
            __builder.AddEventStopPropagationAttribute(146, "onclick", true);
            __builder.OpenElement(147, "div");
            __builder.AddAttribute(148, "class", "card-body text-center");
            __builder.AddMarkupContent(149, "<h2 class=\"h5\">Delete Department</h2>\r\n                ");
            __builder.OpenElement(150, "p");
            __builder.AddAttribute(151, "class", "text-muted");
            __builder.AddContent(152, "Are you sure you want to delete ");
            __builder.OpenElement(153, "strong");
            __builder.AddContent(154, 
#nullable restore
                                                   _deletingDept.DepartmentName

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddContent(155, "?");
            __builder.CloseElement();
            __builder.AddMarkupContent(156, "\r\n                ");
            __builder.OpenElement(157, "div");
            __builder.AddAttribute(158, "class", "d-flex gap-2 justify-content-center");
            __builder.OpenElement(159, "button");
            __builder.AddAttribute(160, "class", "btn btn-danger btn-sm");
            __builder.AddAttribute(161, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
                                                      DeleteDepartment

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(162, "disabled", 
#nullable restore
                         _saving

#line default
#line hidden
#nullable disable
            );
#nullable restore
                         if (_saving)
                        {

#line default
#line hidden
#nullable disable
            __builder.AddMarkupContent(163, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
#nullable restore
                        }

#line default
#line hidden
#nullable disable
            __builder.AddMarkupContent(164, "                        Delete\r\n                    ");
            __builder.CloseElement();
            __builder.AddMarkupContent(165, "\r\n                    ");
            __builder.OpenElement(166, "button");
            __builder.AddAttribute(167, "class", "btn btn-outline-secondary btn-sm");
            __builder.AddAttribute(168, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
                                                       CancelDelete

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(169, "disabled", 
#nullable restore
                                                                                    _saving

#line default
#line hidden
#nullable disable
            );
            __builder.AddContent(170, "Cancel");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
}

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
#nullable restore
       
    List<DepartmentInfo>? _departments;
    string? _errorMessage;
    bool _showForm;
    DepartmentInfo? _editingDept;
    string? _formError;
    bool _saving;
    DepartmentInfo? _deletingDept;

    bool IsAdmin => Auth.CurrentUser is { IsAdmin: true } || (Auth.CurrentUser?.Permissions.Contains("departments.manage") ?? false);

    string _formName = "";
    string _formDesc = "";
    Dictionary<int, string> _addAgentInputs = new();

    protected override async Task OnInitializedAsync()
    {
        await Reload();
    }

    async Task Reload()
    {
        _errorMessage = null;
        _departments = null;
        try
        {
            _departments = await Api.GetDepartmentsAsync();
            _addAgentInputs = _departments.ToDictionary(d => d.DepartmentId, _ => "");
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
    }

    void ShowAddForm()
    {
        if (!IsAdmin) return;
        _editingDept = null;
        _formName = "";
        _formDesc = "";
        _formError = null;
        _showForm = true;
    }

    void EditDepartment(DepartmentInfo dept)
    {
        if (!IsAdmin) return;
        _editingDept = dept;
        _formName = dept.DepartmentName;
        _formDesc = dept.DepartmentDesc ?? "";
        _formError = null;
        _showForm = true;
    }

    void CancelForm()
    {
        _showForm = false;
        _editingDept = null;
        _formError = null;
    }

    async Task SaveDepartment()
    {
        if (!IsAdmin) return;
        _formError = null;

        if (string.IsNullOrWhiteSpace(_formName))
        {
            _formError = "Department name is required";
            return;
        }

        _saving = true;
        try
        {
            if (_editingDept != null)
            {
                await Api.UpdateDepartmentAsync(_editingDept.DepartmentId, new UpdateDepartmentRequest
                {
                    Name = _formName,
                    Description = _formDesc
                });
            }
            else
            {
                await Api.CreateDepartmentAsync(new CreateDepartmentRequest
                {
                    Name = _formName,
                    Description = _formDesc
                });
            }

            _showForm = false;
            _editingDept = null;
            await Reload();
        }
        catch (Exception ex)
        {
            _formError = ex.Message;
        }
        finally
        {
            _saving = false;
        }
    }

    void ConfirmDelete(DepartmentInfo dept)
    {
        if (!IsAdmin) return;
        _deletingDept = dept;
    }

    void CancelDelete()
    {
        _deletingDept = null;
    }

    async Task DeleteDepartment()
    {
        if (!IsAdmin || _deletingDept == null) return;

        _saving = true;
        try
        {
            await Api.DeleteDepartmentAsync(_deletingDept.DepartmentId);
            _deletingDept = null;
            await Reload();
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
            _deletingDept = null;
        }
        finally
        {
            _saving = false;
        }
    }

    async Task AddAgentToDept(int departmentId)
    {
        if (!IsAdmin) return;
        if (!_addAgentInputs.TryGetValue(departmentId, out var userId) || string.IsNullOrWhiteSpace(userId))
            return;

        try
        {
            await Api.AddAgentToDepartmentAsync(departmentId, userId.Trim());
            _addAgentInputs[departmentId] = "";
            await Reload();
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
    }

    async Task RemoveAgentFromDept(int departmentId, string agentUserId)
    {
        if (!IsAdmin) return;
        try
        {
            await Api.RemoveAgentFromDepartmentAsync(departmentId, agentUserId);
            await Reload();
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
    }
#line default
#line hidden
#nullable disable

#nullable restore
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private JwtAuthStateProvider Auth { get; set; } = default!;
#nullable restore
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private ApiClient Api { get; set; } = default!;
    }
}
#pragma warning restore 1591
