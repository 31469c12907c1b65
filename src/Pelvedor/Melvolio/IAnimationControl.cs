/*
 * Contract for a list control that can be focused, refreshed, shown, moved and frozen. Left can be
 * set, while Right and Width are read-only.
 */
namespace Pelvedor.Melvolio
{
    using System.Collections.Generic;

    public interface IAnimationControl
    {
        bool Focus();
        void Refresh();
        void SelectTop();

        bool FreezeDisplay { get; set; }
        System.Collections.Generic.List<CustomListItem> Items { get; }
        int Left { get; set; }
        int Right { get; }
        bool Visible { get; set; }
        int Width { get; }
    }
}
