/*
 * Option sets shared by the chart model and renderers.
 */
namespace _lanleMex.Model
{
    public enum AxisPosition
    {
        X,
        Y
    }

    public enum MarkerType
    {
        None,
        Square,
        Circle
    }

    public enum LineMode
    {
        None,
        Spline,
        Straight
    }

    /// <summary>
    /// SegmentRenderer.Draw uses this to place its square along the surface's longer side.
    /// </summary>
    public enum RenderPosition
    {
        Start,
        Center,
        End
    }

    public enum TextAlign
    {
        Start,
        Center,
        End
    }

    public enum TextOrientation
    {
        Horizontal,
        Vertical
    }
}
