/*
 * The mouse handlers and OnPaint share three fields. OnMouseDown sets m_Dragging and records the
 * anchor point. OnMouseMove rebuilds m_Selection from the anchor and the cursor and repaints, and
 * OnPaint outlines m_Selection while the drag lasts. OnMouseUp converts the selection to screen
 * coordinates, posts it, and then hands control back to InstanceRef.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DraveRia
{
    /// <summary>
    /// The area-selection overlay of "zoom in": a translucent form over the mirrored display on
    /// which the user drags a rectangle. On release the rectangle, in screen pixels, is posted to
    /// the engine, the form closes, and the panel comes back with "back to mirror" offered.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Must be set by whoever creates this form before a drag ends, because OnMouseUp
        /// dereferences it to show the panel and its BackToMirror control.
        /// </summary>
        public PanelForm InstanceRef;
        Point m_Start;
        Rectangle m_Selection;
        bool m_Dragging;

        public Form1()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.BackColor = Color.Black;
            this.Opacity = 0.4;
            this.Cursor = Cursors.Cross;
            this.DoubleBuffered = true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button starts a selection; other buttons leave m_Dragging as it was.
            if (e.Button != MouseButtons.Left)
                return;
            m_Dragging = true;
            m_Start = e.Location;
            m_Selection = new Rectangle(e.Location, Size.Empty);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!m_Dragging)
                return;
            // Min and Max let the user drag in any direction and still get a positive width and
            // height. For example, an anchor at (100,80) and the cursor at (40,120) give left 40,
            // top 80, right 100, bottom 120, which is a 60×40 rectangle.
            m_Selection = Rectangle.FromLTRB(Math.Min(m_Start.X, e.X), Math.Min(m_Start.Y, e.Y), Math.Max(m_Start.X, e.X), Math.Max(m_Start.Y, e.Y));
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // A click with no movement still gets through here, so a 0×0 area is posted.
            if (!m_Dragging)
                return;
            m_Dragging = false;
            // m_Selection is in client coordinates. Only its origin needs converting, because
            // width and height are the same in both systems. For example, with the client area at
            // screen (200,100), (10,20) becomes (210,120).
            Point origin = PointToScreen(m_Selection.Location);

            Dictionary<string, object> area = new Dictionary<string, object>();
            area.Add("X", origin.X);
            area.Add("Y", origin.Y);
            area.Add("Width", m_Selection.Width);
            area.Add("Height", m_Selection.Height);
            PeerMedia.NotificationManagerManaged.defaultNotificationManager().PostNotification("PM_Desktop_MirrorArea_Rect", area);

            // The overlay closes before the panel reappears, so the panel is not left underneath a
            // topmost translucent form.
            Close();
            InstanceRef.Show();
            InstanceRef.BackToMirror.Visibility = System.Windows.Visibility.Visible;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The outline is drawn only while dragging; after release the next paint clears it.
            if (m_Dragging)
            {
                using (Pen pen = new Pen(Color.White, 2))
                    e.Graphics.DrawRectangle(pen, m_Selection);
            }
        }
    }
}
