/*
 * Holds one step of an animation frame: a rectangle, an alpha byte from 0 to 255 and a z-index.
 * The parameterless constructor leaves all three at their default values.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Pelvedor.Melvolio
{
    public class FrameStep
    {
        private Rectangle m_rect;
        private byte m_alpha;
        private int m_zIndex;

        public FrameStep()
        {
        }

        /// <summary>
        /// Assigns through the properties, which store the values unchanged with no range checks.
        /// </summary>
        public FrameStep(Rectangle rect, byte alpha, int zIndex)
        {
            this.Rect = rect;
            this.Alpha = alpha;
            this.ZIndex = zIndex;
        }

        public Rectangle Rect
        {
            get
            {
                return m_rect;
            }
            set
            {
                m_rect = value;
            }
        }

        public byte Alpha
        {
            get
            {
                return m_alpha;
            }
            set
            {
                m_alpha = value;
            }
        }

        public int ZIndex
        {
            get
            {
                return m_zIndex;
            }
            set
            {
                m_zIndex = value;
            }
        }
    }
}
