/*
 * A help page whose only control is an invisible button covering the whole page and sending
 * "close", so a click anywhere closes it.
 */
using Jalromex.UI;

namespace Proteus.UI
{
    public class TSP_Help : TitleScreenPage
    {
        public TSP_Help(Game.GameState_Title state, Jalromex.UI.UI ui)
            : base(state, ui)
        {
        }

        public override void InitButtons()
        {
            AddButtonText("", "", "close", new System.Drawing.Rectangle(0, 0, base.Width, base.Height), AnchorH.Centre, AnchorV.Centre);
        }

        public override bool ReceiveMessage(Widget SourceWidget, UiEventArgs message)
        {
            return base.ReceiveMessage(SourceWidget, message);
        }
    }
}
