/*
 * Drawing target handed to IGameSession.Render, with Width and Height as the space to lay out in.
 */
namespace Ralterix.Shared;

/// <summary>Поле, на котором игра рисует себя; цвета — ARGB, ноль — не рисовать.</summary>
public interface IVisualSurface
{
    double Width { get; }
    double Height { get; }
    void Clear(uint argb);
    /// <summary>
    /// stroke defaults to zero, so a shape gets an outline only when a colour is passed.
    /// </summary>
    void Rect(double x, double y, double w, double h, uint fill, uint stroke = 0, double thickness = 1);
    void Line(double x1, double y1, double x2, double y2, uint color, double thickness = 1);
    void Circle(double cx, double cy, double r, uint fill, uint stroke = 0, double thickness = 1);
    void Text(double x, double y, string text, uint color, double size = 14, bool center = false, bool bold = false);
    void Picture(string name, double x, double y, double w, double h, bool cover = false);
}
