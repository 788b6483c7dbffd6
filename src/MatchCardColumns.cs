/*
 * Provides two UI pieces for match cards: a layout group that switches between row and column
 * layout by its own width, and a graphic that draws faint slanted bands and a small flag mark.
 * Both produce their output through Unity UI's own layout and mesh callbacks.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>Stacks the controls below the text on narrow cards and sets them beside it otherwise.</summary>
internal sealed class MatchCardColumns : HorizontalOrVerticalLayoutGroup
{
    private bool Stacked { get { return rectTransform.rect.width < 720f; } }

    public override void CalculateLayoutInputHorizontal()
    {
        base.CalculateLayoutInputHorizontal();
        // The base call gathers the child list that both axes use. Passing Stacked as the vertical
        // flag lays the children top to bottom below 720 wide, for example at 600, and in a row at
        // 800.
        CalcAlongAxis(0, Stacked);
    }

    public override void CalculateLayoutInputVertical() { CalcAlongAxis(1, Stacked); }
    public override void SetLayoutHorizontal() { SetChildrenAlongAxis(0, Stacked); }
    public override void SetLayoutVertical() { SetChildrenAlongAxis(1, Stacked); }
}

/// <summary>Poster art: faint oblique bands and a lime flag mark.</summary>
internal sealed class MatchBannerArt : MaskableGraphic
{
    protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper mesh)
    {
        mesh.Clear();
        Rect r = rectTransform.rect;
        Color32 blank = new Color32(255, 255, 255, 7);

        // Parallelogram bands— deliberately oblique enough to read as a poster.
        for (float x = r.xMin + 100f; x + 70f < r.xMax; x += 100f)
        {
            // Bands start 100 in from the left edge and repeat every 100 units while 70 more still
            // fits, so a 400 wide rect gets three. Each band is 24 wide and leans 50 to the right
            // from bottom to top.
            int b = mesh.currentVertCount;
            mesh.AddVert(new Vector3(x - 50f, r.yMin), blank, Vector2.zero);
            mesh.AddVert(new Vector3(x, r.yMax), blank, Vector2.zero);
            mesh.AddVert(new Vector3(x + 24f, r.yMax), blank, Vector2.zero);
            mesh.AddVert(new Vector3(x - 26f, r.yMin), blank, Vector2.zero);
            mesh.AddTriangle(b, b + 1, b + 2);
            mesh.AddTriangle(b, b + 2, b + 3);
        }

        // The flag sits 54 in from the right edge and is raised 18 above the center.
        float left = r.xMax - 54f, center = r.center.y + 18f;
        int s = mesh.currentVertCount;
        Color32 lime = MatchCardStyle.Lime;
        Vector2[] geometry =
        {
            new Vector2(left, center - 38f), new Vector2(left, center), new Vector2(left + 3f, center),
            new Vector2(left + 3f, center - 38f), new Vector2(left + 3f, center - 20f),
            new Vector2(left + 30f, center - 6f)
        };
        foreach (Vector2 p in geometry) mesh.AddVert(p, lime, Vector2.zero);
        mesh.AddTriangle(s, s + 1, s + 2);
        mesh.AddTriangle(s, s + 2, s + 3);
        // Vertices 0 to 3 form a pole 3 wide and 38 tall; this triangle is the pennant off its
        // top.
        mesh.AddTriangle(s + 2, s + 5, s + 4);
    }
}
