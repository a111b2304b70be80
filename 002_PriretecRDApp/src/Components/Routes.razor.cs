/*
 * Builds the app's root render tree by hand, wrapping the Router inside an ErrorBoundary. Matched
 * routes render through RouteView with MainLayout, then FocusOnNavigate; unmatched routes get a
 * fixed right-to-left message. When a descendant throws, the boundary swaps in RenderError, whose
 * button calls Reset. Reset reaches the boundary through the reference stored in _errorBoundary
 * during rendering.
 */
using System;
using Priretec.RD.App.Components.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace Priretec.RD.App.Components;

// ErrorBoundary shows branded copy instead of the bare
// "An unhandled error has occurred" fallback, and offers a "Retry" that
// recovers the boundary without tearing down the WebView.
public class Routes : ComponentBase
{
    /// <summary>
    /// Null until the reference capture runs on the first render, hence the null-conditional call
    /// in Reset.
    /// </summary>
    private ErrorBoundary? _errorBoundary;

    /// <summary>
    /// Sequence numbers run 0–28 across this method and its helpers, and each stays fixed to its
    /// call site so diffing can match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ErrorBoundary>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)RenderRouter);
        builder.AddAttribute(14, "ErrorContent", (RenderFragment<Exception>)(ex => inner => RenderError(inner, ex)));
        // Placed after every AddAttribute call because a component's attributes must directly
        // follow OpenComponent.
        builder.AddComponentReferenceCapture(28, reference => _errorBoundary = (ErrorBoundary)reference);
        builder.CloseComponent();
    }

    private void RenderRouter(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(2);
        builder.AddComponentParameter(3, "AppAssembly", typeof(Routes).Assembly);
        builder.AddAttribute(4, "Found", (RenderFragment<RouteData>)(routeData => inner => RenderFound(inner, routeData)));
        // Shown for any URL that no routable component in this assembly matches.
        builder.AddAttribute(12, "NotFound", (RenderFragment)(inner =>
            inner.AddMarkupContent(13, "<p style=\"padding:1rem;\">صفحه\u200Cی مورد نظر پیدا نشد.</p>")));
        builder.CloseComponent();
    }

    private static void RenderFound(RenderTreeBuilder builder, RouteData routeData)
    {
        builder.OpenComponent<RouteView>(5);
        builder.AddComponentParameter(6, "RouteData", routeData);
        builder.AddComponentParameter(7, "DefaultLayout", typeof(MainLayout));
        builder.CloseComponent();

        builder.AddMarkupContent(8, "\n                ");

        builder.OpenComponent<FocusOnNavigate>(9);
        builder.AddComponentParameter(10, "RouteData", routeData);
        // After each navigation, focus moves to the page's first h1 element.
        builder.AddComponentParameter(11, "Selector", "h1");
        builder.CloseComponent();
    }

    private void RenderError(RenderTreeBuilder builder, Exception ex)
    {
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "style", "padding:1.5rem;font-family:inherit;direction:rtl;");
        builder.AddMarkupContent(17, "<h3 style=\"margin:0 0 .5rem;color:#c2334f;\">خطای غیرمنتظره در صفحه</h3>\n            ");
        builder.AddMarkupContent(18, "<p style=\"margin:0 0 .5rem;color:#5a5f6b;\">\n                این پنجره دچار خطا شد، ولی ارتباط شما با سیستم مقابل قطع نشده است.\n                با «تلاش دوباره» همان صفحه باز می\u200Cشود.\n            </p>\n            ");

        builder.OpenElement(19, "p");
        builder.AddAttribute(20, "style", "margin:0 0 1rem;color:#7c818d;font-size:.8rem;overflow-wrap:anywhere;");
        // The exception message goes in as text content rather than markup.
        builder.AddContent(21, ex.Message);
        builder.CloseElement();

        builder.AddMarkupContent(22, "\n            ");

        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", "btn");
        builder.AddAttribute(25, "style", "background:#2f66c9;color:#fff;border:none;padding:.5rem 1.25rem;border-radius:6px;cursor:pointer;");
        // Passing this as the receiver makes Routes re-render after the click is handled.
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
        builder.AddMarkupContent(27, "تلاش دوباره");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Recover clears the boundary's error state so its ChildContent, the Router, renders again.
    /// </summary>
    private void Reset() => _errorBoundary?.Recover();
}
