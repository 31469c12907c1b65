/*
 * Renders one conversation as a list row. It shows a presence dot coloured by how recently the
 * other party was seen, the time and text of the latest message, and the other party's name, in
 * bold when there are unread messages.
 */
using System;
using System.Drawing;
using LeagueTable;

namespace Pelvedor.Melvolio
{
	public class ConversationListItem : CustomListItem
	{
		private Conversation conversation;

		public ConversationListItem(Conversation conversation)
		{
			this.Conversation = conversation;
			this.Height = DeviceInfo.Scale(42);
		}

		public Conversation Conversation
		{
			get { return conversation; }
			set { conversation = value; }
		}

        public override DateTime Date
        {
		    get
		    {
                // A conversation with no messages reports DateTime.MinValue.
                var item = this.Conversation.MostRecentItem;
                if (item != null)
                    return item.When;
                else
                    return DateTime.MinValue;
		    }
        }

		public override void Paint(Graphics gr, CustomListBox listBox, int n, bool selected, Rectangle drawRect)
		{
			Brush br;
			if (selected)
			{
				gr.FillRectangle(brBackground, drawRect);
				br = listBox.SelectedFontBrush;
			}
			else
			{
				br = listBox.UnSelectedFontBrush;
			}
		    int seenByMeMinutes = this.Conversation.OtherParty.LastSeenByMeMinutes;
		    // Thresholds are inclusive: 5 minutes or less is green, 6 to 20 is orange and anything
		    // older is white, so 12 minutes gives orange.
		    if (seenByMeMinutes <= 5)
		    {
                BackgroundBitmap.Draw(gr, listBox, "green.png", drawRect.Left + listBox.Column1, drawRect.Top + listBox.Row1 + 5);
		    }
            else if (seenByMeMinutes <= 20)
            {
                BackgroundBitmap.Draw(gr, listBox, "orange.png", drawRect.Left + listBox.Column1, drawRect.Top + listBox.Row1 + 5);
            }
            else
            {
                BackgroundBitmap.Draw(gr, listBox, "white.png", drawRect.Left + listBox.Column1, drawRect.Top + listBox.Row1 + 5);
            }

            ChatMessage item = this.Conversation.MostRecentItem;
            // With no message, no time is drawn and the name may run to the right edge of the row.
            int ticksX = drawRect.Right;
     
            if (item != null)
            {
                string timeStr = Program.TimeSpanString(Program.MelvolioTime, item.When);
                SizeF size = gr.MeasureString(timeStr, Program.SmallNormalFont);
                ticksX = drawRect.Right - (int)size.Width - 8;
                gr.DrawString(timeStr, Program.SmallNormalFont, br, ticksX, drawRect.Top + listBox.Row1);

                // The preview shows only when the row is more than 10 pixels taller than Row2,
                // which the fixed height set in the constructor decides.
                if (Height > listBox.Row2 + 10)
                    DeviceInfo.DrawText(gr, item.Text, Program.SmallItalicFont, br, new Rectangle(drawRect.Left + DeviceInfo.Scale(listBox.Column1), drawRect.Top + DeviceInfo.Scale(listBox.Row2), drawRect.Width - DeviceInfo.Scale(listBox.Column1), drawRect.Height));
            }
            // The name's width stops at ticksX, left of the time string.
            DeviceInfo.DrawText(gr, this.Conversation.OtherParty.Name,
				this.Conversation.NumberOfUnreadItems > 0 ? Program.SmallBoldFont : Program.SmallNormalFont, br, 
                new Rectangle(drawRect.Left + DeviceInfo.Scale(listBox.Column2),
							  drawRect.Top + DeviceInfo.Scale(listBox.Row1),
                              ticksX - (drawRect.Left + DeviceInfo.Scale(listBox.Column2)),
							  drawRect.Height));
		}
	}
}
