using System;
using Jalromex.Input;

namespace Jalromex.UI
{
    /// <summary>
    /// A message between widgets; the UI hands it to its DestinationWidget.
    /// </summary>
    public class UiEventArgs : EventArgs
    {
        private Widget mDestinationWidget;

        public Widget DestinationWidget
        {
            get { return mDestinationWidget; }
        }

        public UiEventArgs WithDestinationWidget(Widget destination)
        {
            mDestinationWidget = destination;
            return this;
        }
    }

    /// <summary>
    /// Sent to each window when the UI's rectangle changes.
    /// </summary>
    public class OnResizeEventArgs : UiEventArgs
    {
    }

    /// <summary>
    /// Asks for a sound to be played; the UI plays Filename when no widget handles it.
    /// </summary>
    public class UiSoundEventArgs : UiEventArgs
    {
        public string Filename { get; }
    }

    /// <summary>
    /// Mouse messages the UI sends straight to the widget under the mouse, with the mouse state
    /// of that frame.
    /// </summary>
    public class OnMouseEventArgs : UiEventArgs
    {
        private MouseStateRecorder mState;

        public OnMouseEventArgs(MouseStateRecorder state)
        {
            mState = state;
        }

        public MouseStateRecorder State
        {
            get { return mState; }
        }
    }

    public class OnMouseEnterArgs : OnMouseEventArgs
    {
        public OnMouseEnterArgs(MouseStateRecorder state) : base(state) { }
    }

    public class OnMouseExitArgs : OnMouseEventArgs
    {
        public OnMouseExitArgs(MouseStateRecorder state) : base(state) { }
    }

    public class OnMouseMoveArgs : OnMouseEventArgs
    {
        public OnMouseMoveArgs(MouseStateRecorder state) : base(state) { }
    }

    public class OnMouseClickArgs : OnMouseEventArgs
    {
        public OnMouseClickArgs(MouseStateRecorder state) : base(state) { }
    }

    public class OnMouseReleaseArgs : OnMouseEventArgs
    {
        public OnMouseReleaseArgs(MouseStateRecorder state) : base(state) { }
    }
}
