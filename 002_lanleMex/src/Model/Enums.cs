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

    /// <summary>
    /// Where tick marks sit relative to the axis line.
    /// </summary>
    public enum TickMarkPosition
    {
        None,
        Inside,
        Outside
    }

    public enum LineMode
    {
        None,
        Spline,
        Straight
    }

    /// <summary>
    /// Where a square drawing is placed along the longer side of a non-square canvas.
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
