/*
 * UpdateImage is the one place that chooses the visible image. It runs on load, on enabled
 * changes, on mouse enter and leave, and on press changes. The m_Spinning flag is shared between
 * StartSpin, StopSpin and UpdateImage. StartSpin sets the flag, shows ImageLoad and rotates it.
 * While the flag is set, UpdateImage returns at once, so hovering or pressing cannot replace the
 * loading image. StopSpin clears the flag, stops the rotation and calls UpdateImage to restore the
 * image for the current state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ScreenShare
{
    /// <summary>
    /// A button drawn as one of its images: ImageUp at rest, ImageHover under the mouse,
    /// ImageDown while pressed, ImageDisable when disabled, and ImageLoad turning while
    /// StartSpin runs.
    /// </summary>
    public class ImageButton : Button
    {
        /// <summary>
        /// These are plain properties with no change notification. Assigning one after load has no
        /// visible effect until the next state change calls UpdateImage.
        /// </summary>
        public ImageSource ImageUp { get; set; }
        public ImageSource ImageHover { get; set; }
        public ImageSource ImageDown { get; set; }
        public ImageSource ImageDisable { get; set; }
        public ImageSource ImageLoad { get; set; }
        /// <summary>
        /// The kind of button, set by its owner.
        /// </summary>
        public int Type { get; set; }

        readonly Image m_Image = new Image();
        readonly RotateTransform m_Rotate = new RotateTransform();
        bool m_Spinning;

        public ImageButton()
        {
            // Only the image is drawn, without the button chrome.
            ControlTemplate template = new ControlTemplate(typeof(Button));
            // The template holds only a ContentPresenter, so the button shows m_Image and nothing
            // else.
            template.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter));
            this.Template = template;
            // Centring the transform origin makes the image turn about its middle rather than its
            // top-left corner.
            m_Image.RenderTransformOrigin = new Point(0.5, 0.5);
            m_Image.RenderTransform = m_Rotate;
            this.Content = m_Image;
            // The image properties are usually assigned after the constructor runs, so the first
            // choice of image waits for Loaded.
            this.Loaded += delegate { UpdateImage(); };
            this.IsEnabledChanged += delegate { UpdateImage(); };
        }

        protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            UpdateImage();
        }

        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            UpdateImage();
        }

        protected override void OnIsPressedChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsPressedChanged(e);
            UpdateImage();
        }

        public void StartSpin()
        {
            m_Spinning = true;
            m_Image.Source = ImageLoad;
            // One full turn from 0 to 360 degrees each second, repeated without end.
            DoubleAnimation turn = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1)));
            turn.RepeatBehavior = RepeatBehavior.Forever;
            m_Rotate.BeginAnimation(RotateTransform.AngleProperty, turn);
        }

        public void StopSpin()
        {
            m_Spinning = false;
            // Passing null removes the animation, and the angle falls back to its base value of 0.
            m_Rotate.BeginAnimation(RotateTransform.AngleProperty, null);
            // Needed because UpdateImage skipped every state change made while spinning.
            UpdateImage();
        }

        void UpdateImage()
        {
            if (m_Spinning)
                return;
            // The order sets the priority: disabled beats pressed, and pressed beats hover. For
            // example, a disabled button under the mouse shows ImageDisable.
            if (!IsEnabled)
                m_Image.Source = ImageDisable;
            else if (IsPressed)
                m_Image.Source = ImageDown;
            else if (IsMouseOver)
                m_Image.Source = ImageHover;
            else
                m_Image.Source = ImageUp;
        }
    }
}
