/*
 * Brings the layout, component, forms, routing, web, virtualization and JS interop namespaces into
 * scope for the Blazor components in this namespace.
 */
using Priretec.RD.App.Components;
using Priretec.RD.App.Components.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;

namespace Priretec.RD.App.Components;

public class _Imports
{
    protected void Execute()
    {
    }
}
