/*
 * Wraps every page body in a full-height flex column and appends a fixed style block that sets its
 * colours and font.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Priretec.RD.App.Components.Layout;

public class MainLayout : LayoutComponentBase
{
    private const string LayoutStyle =
        "<style>\n" +
        "    .main-layout {\n" +
        "        width: 100%;\n" +
        "        height: 100vh;\n" +
        "        display: flex;\n" +
        "        flex-direction: column;\n" +
        "        background-color: #ffffff;\n" +
        "        color: #23262e;\n" +
        "        font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;\n" +
        "    }\n" +
        "</style>";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers 0 to 4 are constants so the renderer can diff each frame; the style
        // markup is emitted after the div closes, as its sibling.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "main-layout");
        builder.AddContent(2, Body);
        builder.CloseElement();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, LayoutStyle);
    }
}
