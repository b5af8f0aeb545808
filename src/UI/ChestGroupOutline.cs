/*
 * Draws an outline around a set of grid cells as a UI mesh. Configure stores the cells and the
 * sizes, then marks the mesh dirty so that Unity calls OnPopulateMesh. That method puts the cells
 * in a hash set and merges each exposed cell side into straight runs. It draws each run as three
 * stacked strokes, then adds a short diagonal at each inner corner and a quarter arc at each outer
 * corner. Grid row y grows downward, and cell (x, y) has its top-left corner at (_originX +
 * x·pitch, _originTop − y·pitch).
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ChestLink.UI;

internal sealed class ChestGroupOutline : MaskableGraphic
{
    /// <summary>
    /// Cell coordinates owned by this outline; OnPopulateMesh reads them again each time the mesh
    /// is rebuilt.
    /// </summary>
    private readonly List<Vector2Int> _cells = new List<Vector2Int>();
    private float _pitch = 64f;
    private float _originX;
    private float _originTop;
    private float _gapX = 6f;
    private float _gapY = 6f;
    private float _thickness = 2f;

    /// <summary>
    /// Replaces the cell list with a copy of the given cells, or empties it when cells is null.
    /// Pitch, gaps and thickness are floored at 1, so the later divisions and clamps work on
    /// positive sizes.
    /// </summary>
    internal void Configure(IEnumerable<Vector2Int> cells, float pitch, float originX, float originTop, float gapX, float gapY, Color outlineColor, float thickness)
    {
        _cells.Clear();
        if (cells != null)
            _cells.AddRange(cells);

        _pitch = Mathf.Max(1f, pitch);
        _originX = originX;
        _originTop = originTop;
        _gapX = Mathf.Max(1f, gapX);
        _gapY = Mathf.Max(1f, gapY);
        _thickness = Mathf.Max(1f, thickness);
        color = outlineColor;
        // The outline is decoration only, so it does not take UI raycasts.
        raycastTarget = false;
        // Without this call, the new cells and sizes would not show until something else marked
        // the graphic dirty.
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        // An empty cell set leaves a cleared mesh, so nothing is drawn.
        if (_cells.Count == 0)
            return;

        HashSet<long> ownCells = new HashSet<long>();
        foreach (Vector2Int cell in _cells)
            ownCells.Add(Encode(cell.x, cell.y));

        List<EdgeRun> runs = BuildRuns(ownCells);

        // Stroke sizes are derived from the smaller gap. With gaps 6 and thickness 2: edgeMargin
        // 0.84, mainWidth 1.8, outerWidth 2.5, innerWidth 0.828, centerInset 1.67 and cornerRadius
        // 1.5.
        float gapScale = Mathf.Max(1f, Mathf.Min(_gapX, _gapY));
        float edgeMargin = Mathf.Clamp(gapScale * 0.14f, 0.7f, 1.15f);
        float mainWidth = Mathf.Clamp(_thickness * 0.9f, 1f, gapScale * 0.34f);
        float outerWidth = Mathf.Clamp(mainWidth + 0.7f, mainWidth, gapScale * 0.46f);
        float innerWidth = Mathf.Clamp(mainWidth * 0.46f, 0.55f, mainWidth);
        // Distance from a grid line to the stroke centre line, so the widest band sits inside the
        // owned cells and does not sit on the shared line.
        float centerInset = edgeMargin * 0.5f + outerWidth * 0.5f;
        float cornerRadius = Mathf.Clamp(gapScale * 0.25f, 1.05f, 1.7f);

        // The outer band is the base colour pulled 58% toward near-black, and the inner band is
        // 14% toward white. This gives a dark rim and a lighter core around the main colour.
        Color outerColor = Color.Lerp(color, new Color(0.035f, 0.028f, 0.022f, color.a), 0.58f);
        outerColor.a = Mathf.Clamp01(color.a * 0.96f);
        Color mainColor = color;
        Color innerColor = Color.Lerp(color, Color.white, 0.14f);
        innerColor.a = Mathf.Clamp01(color.a * 0.9f);

        Rect bounds = rectTransform.rect;
        foreach (EdgeRun run in runs)
            DrawRun(vh, run, ownCells, bounds, centerInset, cornerRadius, outerWidth, mainWidth, innerWidth, outerColor, mainColor, innerColor);

        // Corners are drawn after the runs because DrawRun trims run ends at outer corners, and
        // the arcs fill that space.
        DrawConcaveChamfers(vh, ownCells, bounds, centerInset, outerWidth, mainWidth, innerWidth, outerColor, mainColor, innerColor);
        DrawConvexCorners(vh, ownCells, bounds, centerInset, cornerRadius, outerWidth, mainWidth, innerWidth, outerColor, mainColor, innerColor);
    }

    /// <summary>
    /// A unit side is exposed when the neighbouring cell in that direction is not owned. Each
    /// exposed side is filed under its grid line: the row line for top and bottom, the column line
    /// for left and right. It is stored by its start along the other axis.
    /// </summary>
    private List<EdgeRun> BuildRuns(HashSet<long> ownCells)
    {
        Dictionary<int, List<int>> top = new Dictionary<int, List<int>>();
        Dictionary<int, List<int>> right = new Dictionary<int, List<int>>();
        Dictionary<int, List<int>> bottom = new Dictionary<int, List<int>>();
        Dictionary<int, List<int>> left = new Dictionary<int, List<int>>();

        foreach (Vector2Int cell in _cells)
        {
            int x = cell.x;
            int y = cell.y;
            if (!ownCells.Contains(Encode(x, y - 1)))
                AddUnit(top, y, x);
            if (!ownCells.Contains(Encode(x + 1, y)))
                AddUnit(right, x + 1, y);
            if (!ownCells.Contains(Encode(x, y + 1)))
                AddUnit(bottom, y + 1, x);
            if (!ownCells.Contains(Encode(x - 1, y)))
                AddUnit(left, x, y);
        }

        List<EdgeRun> result = new List<EdgeRun>();
        MergeRuns(top, Side.Top, result);
        MergeRuns(right, Side.Right, result);
        MergeRuns(bottom, Side.Bottom, result);
        MergeRuns(left, Side.Left, result);
        return result;
    }

    /// <summary>
    /// Groups unit-edge starts by grid line and creates the list the first time that line is seen.
    /// </summary>
    private static void AddUnit(Dictionary<int, List<int>> map, int fixedCoordinate, int start)
    {
        if (!map.TryGetValue(fixedCoordinate, out List<int> starts))
        {
            starts = new List<int>();
            map[fixedCoordinate] = starts;
        }

        starts.Add(start);
    }

    /// <summary>
    /// Sorts the starts on each line and joins consecutive values into half-open runs. For example,
    /// starts 3, 1, 2, 5 sort to 1, 2, 3, 5 and become runs [1, 4) and [5, 6).
    /// </summary>
    private static void MergeRuns(Dictionary<int, List<int>> map, Side side, List<EdgeRun> result)
    {
        foreach (KeyValuePair<int, List<int>> entry in map)
        {
            List<int> starts = entry.Value;
            if (starts == null || starts.Count == 0)
                continue;

            starts.Sort();
            int runStart = starts[0];
            int previous = starts[0];
            for (int index = 1; index < starts.Count; index++)
            {
                int current = starts[index];
                // A start one past the previous one extends the current run. Any other value
                // closes the run and opens a new one.
                if (current == previous + 1)
                {
                    previous = current;
                    continue;
                }

                result.Add(new EdgeRun
                {
                    Side = side,
                    Fixed = entry.Key,
                    Start = runStart,
                    End = previous + 1
                });
                runStart = current;
                previous = current;
            }

            // The last run on each line is never closed inside the loop, so it is added here.
            result.Add(new EdgeRun
            {
                Side = side,
                Fixed = entry.Key,
                Start = runStart,
                End = previous + 1
            });
        }
    }

    /// <summary>
    /// Turns a run into pixel endpoints, moved by centerInset toward the owned cells. Top runs move
    /// down, bottom runs move up, right runs move left and left runs move right. The end of a run
    /// that meets an outer corner is then shortened, and the run is drawn as three layered lines.
    /// </summary>
    private void DrawRun(
        VertexHelper vh,
        EdgeRun run,
        HashSet<long> ownCells,
        Rect bounds,
        float centerInset,
        float cornerRadius,
        float outerWidth,
        float mainWidth,
        float innerWidth,
        Color outerColor,
        Color mainColor,
        Color innerColor)
    {
        Vector2 start;
        Vector2 end;
        Vector2 startVertex;
        Vector2 endVertex;

        switch (run.Side)
        {
        case Side.Top:
        {
            float y = _originTop - run.Fixed * _pitch;
            start = new Vector2(_originX + run.Start * _pitch, y - centerInset);
            end = new Vector2(_originX + run.End * _pitch, y - centerInset);
            // The run endpoints in grid-vertex units, kept so the corner type can be looked up
            // from the four cells around each endpoint.
            startVertex = new Vector2(run.Start, run.Fixed);
            endVertex = new Vector2(run.End, run.Fixed);
            break;
        }
        case Side.Right:
        {
            float x = _originX + run.Fixed * _pitch;
            start = new Vector2(x - centerInset, _originTop - run.Start * _pitch);
            end = new Vector2(x - centerInset, _originTop - run.End * _pitch);
            startVertex = new Vector2(run.Fixed, run.Start);
            endVertex = new Vector2(run.Fixed, run.End);
            break;
        }
        case Side.Bottom:
        {
            float y = _originTop - run.Fixed * _pitch;
            start = new Vector2(_originX + run.Start * _pitch, y + centerInset);
            end = new Vector2(_originX + run.End * _pitch, y + centerInset);
            startVertex = new Vector2(run.Start, run.Fixed);
            endVertex = new Vector2(run.End, run.Fixed);
            break;
        }
        default:
        {
            float x = _originX + run.Fixed * _pitch;
            start = new Vector2(x + centerInset, _originTop - run.Start * _pitch);
            end = new Vector2(x + centerInset, _originTop - run.End * _pitch);
            startVertex = new Vector2(run.Fixed, run.Start);
            endVertex = new Vector2(run.Fixed, run.End);
            break;
        }
        }

        bool startIsConvex = IsConvexVertex(ownCells, Mathf.RoundToInt(startVertex.x), Mathf.RoundToInt(startVertex.y));
        bool endIsConvex = IsConvexVertex(ownCells, Mathf.RoundToInt(endVertex.x), Mathf.RoundToInt(endVertex.y));

        Vector2 direction = end - start;
        float length = direction.magnitude;
        // A run too short to give a direction is skipped.
        if (length <= 0.01f)
            return;

        direction /= length;
        // Trimming by centerInset + cornerRadius makes the line stop where the corner arc begins.
        // The trim is capped at 35% of the run length so that short runs keep a visible middle
        // part.
        float cornerTrim = centerInset + cornerRadius;
        if (startIsConvex)
            start += direction * Mathf.Min(cornerTrim, length * 0.35f);
        if (endIsConvex)
            end -= direction * Mathf.Min(cornerTrim, length * 0.35f);

        // Endpoints are clamped to this graphic's rect, so a run that reaches past it is cut off
        // at the edge.
        start.x = Mathf.Clamp(start.x, bounds.xMin, bounds.xMax);
        end.x = Mathf.Clamp(end.x, bounds.xMin, bounds.xMax);
        start.y = Mathf.Clamp(start.y, bounds.yMin, bounds.yMax);
        end.y = Mathf.Clamp(end.y, bounds.yMin, bounds.yMax);

        // The widest band is added first, so the narrower bands are layered on top.
        AddLine(vh, start, end, outerWidth, outerColor);
        AddLine(vh, start, end, mainWidth, mainColor);
        AddLine(vh, start, end, innerWidth, innerColor);
    }

    /// <summary>
    /// A vertex with exactly three owned cells around it is an inner corner. The two inset runs
    /// that meet there would leave a notch, so a short diagonal is drawn across it.
    /// </summary>
    private void DrawConcaveChamfers(
        VertexHelper vh,
        HashSet<long> ownCells,
        Rect bounds,
        float centerInset,
        float outerWidth,
        float mainWidth,
        float innerWidth,
        Color outerColor,
        Color mainColor,
        Color innerColor)
    {
        // Every corner of every owned cell is collected once, because neighbouring cells share
        // vertices.
        HashSet<long> vertices = new HashSet<long>();
        foreach (Vector2Int cell in _cells)
        {
            vertices.Add(Encode(cell.x, cell.y));
            vertices.Add(Encode(cell.x + 1, cell.y));
            vertices.Add(Encode(cell.x, cell.y + 1));
            vertices.Add(Encode(cell.x + 1, cell.y + 1));
        }

        foreach (long encoded in vertices)
        {
            // Reverses Encode. The arithmetic shift brings back x with its sign, and the uint cast
            // brings back the low 32 bits as y, including negative values.
            int vx = (int)(encoded >> 32);
            int vy = (int)(uint)encoded;
            if (!IsConcaveVertex(ownCells, vx, vy))
                continue;

            bool upLeft = ownCells.Contains(Encode(vx - 1, vy - 1));
            bool upRight = ownCells.Contains(Encode(vx, vy - 1));
            bool downLeft = ownCells.Contains(Encode(vx - 1, vy));
            bool downRight = ownCells.Contains(Encode(vx, vy));

            float x = _originX + vx * _pitch;
            float y = _originTop - vy * _pitch;
            Vector2 start;
            Vector2 end;
            // The single missing quadrant sets the direction of the chamfer. For example, when
            // upLeft is missing, the chamfer joins a point centerInset to the right with a point
            // centerInset below the vertex.
            if (!upLeft)
            {
                start = new Vector2(x + centerInset, y);
                end = new Vector2(x, y - centerInset);
            }
            else if (!upRight)
            {
                start = new Vector2(x - centerInset, y);
                end = new Vector2(x, y - centerInset);
            }
            else if (!downLeft)
            {
                start = new Vector2(x + centerInset, y);
                end = new Vector2(x, y + centerInset);
            }
            else if (!downRight)
            {
                start = new Vector2(x - centerInset, y);
                end = new Vector2(x, y + centerInset);
            }
            else
            {
                continue;
            }

            // A chamfer with either end outside the rect is left out, not clamped.
            if (!bounds.Contains(start) || !bounds.Contains(end))
                continue;

            AddLine(vh, start, end, outerWidth, outerColor);
            AddLine(vh, start, end, mainWidth, mainColor);
            AddLine(vh, start, end, innerWidth, innerColor);
        }
    }

    /// <summary>
    /// A vertex with exactly one owned cell around it is an outer corner. A quarter arc is drawn
    /// there, centred inset into that cell.
    /// </summary>
    private void DrawConvexCorners(
        VertexHelper vh,
        HashSet<long> ownCells,
        Rect bounds,
        float centerInset,
        float radius,
        float outerWidth,
        float mainWidth,
        float innerWidth,
        Color outerColor,
        Color mainColor,
        Color innerColor)
    {
        HashSet<long> vertices = new HashSet<long>();
        foreach (Vector2Int cell in _cells)
        {
            vertices.Add(Encode(cell.x, cell.y));
            vertices.Add(Encode(cell.x + 1, cell.y));
            vertices.Add(Encode(cell.x, cell.y + 1));
            vertices.Add(Encode(cell.x + 1, cell.y + 1));
        }

        foreach (long encoded in vertices)
        {
            int vx = (int)(encoded >> 32);
            int vy = (int)(uint)encoded;
            if (!IsConvexVertex(ownCells, vx, vy))
                continue;

            bool upLeft = ownCells.Contains(Encode(vx - 1, vy - 1));
            bool upRight = ownCells.Contains(Encode(vx, vy - 1));
            bool downLeft = ownCells.Contains(Encode(vx - 1, vy));
            bool downRight = ownCells.Contains(Encode(vx, vy));

            float x = _originX + vx * _pitch;
            float y = _originTop - vy * _pitch;

            Vector2 center;
            float startDegrees;
            float endDegrees;

            // When the runs were trimmed by the full amount, the arc's end angles land on the
            // trimmed run ends. For downRight, 0° is the top run's end at centre + (r, 0), and
            // −90° is the left run's end at centre + (0, −r).
            if (downRight)
            {
                center = new Vector2(x + centerInset, y - centerInset);
                startDegrees = 0f;
                endDegrees = -90f;
            }
            else if (downLeft)
            {
                center = new Vector2(x - centerInset, y - centerInset);
                startDegrees = 180f;
                endDegrees = 270f;
            }
            else if (upLeft)
            {
                center = new Vector2(x - centerInset, y + centerInset);
                startDegrees = 90f;
                endDegrees = 180f;
            }
            else if (upRight)
            {
                center = new Vector2(x + centerInset, y + centerInset);
                startDegrees = 0f;
                endDegrees = 90f;
            }
            else
            {
                continue;
            }

            // Corners whose arc centre lies more than one radius outside the rect are skipped.
            if (center.x < bounds.xMin - radius || center.x > bounds.xMax + radius ||
                center.y < bounds.yMin - radius || center.y > bounds.yMax + radius)
                continue;

            AddArcStroke(vh, center, radius, outerWidth, startDegrees, endDegrees, outerColor, outerColor);
            AddArcStroke(vh, center, radius, mainWidth, startDegrees, endDegrees, mainColor, mainColor);
            AddArcStroke(vh, center, radius, innerWidth, startDegrees, endDegrees, innerColor, innerColor);
        }
    }

    /// <summary>
    /// Counts the owned cells among the four that touch grid vertex (vx, vy), which lie up-left,
    /// up-right, down-left and down-right of it. One owned cell means an outer corner, three means
    /// an inner corner. Two or four give neither, which also covers a diagonal touch, and those
    /// vertices get no corner piece.
    /// </summary>
    private static bool IsConvexVertex(HashSet<long> ownCells, int vx, int vy)
    {
        return CountAdjacentCells(ownCells, vx, vy) == 1;
    }

    private static bool IsConcaveVertex(HashSet<long> ownCells, int vx, int vy)
    {
        return CountAdjacentCells(ownCells, vx, vy) == 3;
    }

    private static int CountAdjacentCells(HashSet<long> ownCells, int vx, int vy)
    {
        int count = 0;
        if (ownCells.Contains(Encode(vx - 1, vy - 1))) count++;
        if (ownCells.Contains(Encode(vx, vy - 1))) count++;
        if (ownCells.Contains(Encode(vx - 1, vy))) count++;
        if (ownCells.Contains(Encode(vx, vy))) count++;
        return count;
    }

    /// <summary>
    /// Draws a quad of the given width centred on the segment by moving both ends half the width
    /// along the left-hand normal. Segments of 0.01 or less add nothing.
    /// </summary>
    private static void AddLine(VertexHelper vh, Vector2 start, Vector2 end, float width, Color strokeColor)
    {
        Vector2 delta = end - start;
        float length = delta.magnitude;
        if (length <= 0.01f)
            return;

        Vector2 direction = delta / length;
        Vector2 normal = new Vector2(-direction.y, direction.x) * (width * 0.5f);
        AddQuad(vh, start - normal, start + normal, end + normal, end - normal, strokeColor);
    }

    private static void AddArcStroke(
        VertexHelper vh,
        Vector2 center,
        float radius,
        float width,
        float startDegrees,
        float endDegrees,
        Color startColor,
        Color endColor)
    {
        // Eight segments give nine pairs of inner and outer vertices across the sweep. The inner
        // radius is floored at 0.05, so a wide stroke does not turn the ring inside out.
        const int segments = 8;
        float innerRadius = Mathf.Max(0.05f, radius - width * 0.5f);
        float outerRadius = radius + width * 0.5f;
        // Triangle indices are counted from the mesh's current vertex count, so that they point to
        // the vertices added below and not to earlier strokes.
        int firstVertex = vh.currentVertCount;
        for (int index = 0; index <= segments; index++)
        {
            float t = index / (float)segments;
            float radians = Mathf.Lerp(startDegrees, endDegrees, t) * Mathf.Deg2Rad;
            Vector2 direction = new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
            Color vertexColor = Color.Lerp(startColor, endColor, t);
            AddVertex(vh, center + direction * innerRadius, vertexColor);
            AddVertex(vh, center + direction * outerRadius, vertexColor);
        }

        for (int segment = 0; segment < segments; segment++)
        {
            // Each segment uses its own inner/outer pair and the next one, which are two vertices
            // further on, and joins them with two triangles.
            int index = firstVertex + segment * 2;
            int innerStart = index;
            int outerStart = index + 1;
            int innerEnd = index + 2;
            int outerEnd = index + 3;
            vh.AddTriangle(innerStart, outerStart, outerEnd);
            vh.AddTriangle(innerStart, outerEnd, innerEnd);
        }
    }

    /// <summary>
    /// Splits quad a-b-c-d along the a–c diagonal into two triangles, using indices counted from
    /// the vertices already in the mesh.
    /// </summary>
    private static void AddQuad(VertexHelper vh, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color quadColor)
    {
        int firstVertex = vh.currentVertCount;
        AddVertex(vh, a, quadColor);
        AddVertex(vh, b, quadColor);
        AddVertex(vh, c, quadColor);
        AddVertex(vh, d, quadColor);
        vh.AddTriangle(firstVertex, firstVertex + 1, firstVertex + 2);
        vh.AddTriangle(firstVertex, firstVertex + 2, firstVertex + 3);
    }

    private static void AddVertex(VertexHelper vh, Vector2 position, Color vertexColor)
    {
        UIVertex vertex = UIVertex.simpleVert;
        vertex.position = position;
        vertex.color = vertexColor;
        vh.AddVert(vertex);
    }

    /// <summary>
    /// Packs x into the high 32 bits and y into the low 32 bits. The uint cast stops a negative y
    /// from sign-extending over x, so each coordinate pair gives a distinct key.
    /// </summary>
    private static long Encode(int x, int y)
    {
        return ((long)x << 32) | (uint)y;
    }

    /// <summary>
    /// One straight outline run. Fixed is the grid line it lies on, and Start (inclusive) and End
    /// (exclusive) are grid positions along that line.
    /// </summary>
    private sealed class EdgeRun
    {
        internal Side Side;
        internal int Fixed;
        internal int Start;
        internal int End;
    }

    private enum Side
    {
        Top,
        Right,
        Bottom,
        Left
    }
}
