/*
 * Renders one chat message as a list row with a direction bubble, the relative time, the sender's
 * name and the message text. MeasureItem sizes the row to fit the wrapped text, and Paint draws
 * the text only when that height leaves room for it.
 */
using System;
using System.Drawing;
using LeagueTable;

namespace Pelvedor.Melvolio
{
	public class ConversationItemListItem : CustomListItem
	{
		private Conversation conversation;
		private ChatMessage conversationItem;

		public ConversationItemListItem(Conversation conversation, ChatMessage conversationItem)
		{
			this.Conversation = conversation;
			this.ConversationItem = conversationItem;
			// Default height until MeasureItem recomputes it from the text.
			this.Height = DeviceInfo.Scale(70);
		}

		public Conversation Conversation
		{
			get { return conversation; }
			set { conversation = value; }
		}

		public ChatMessage ConversationItem
		{
			get { return conversationItem; }
			set { conversationItem = value; }
		}

        public override DateTime Date
        {
		    get
		    {
                if (ConversationItem != null)
                    return ConversationItem.When;
                else
                    return DateTime.MinValue;
		    }
        }

		public void MeasureItem(Graphics gr, CustomListBox listBox, int width)
		{
			SizeF size = gr.MeasureString(ConversationItem.Text, listBox.ValueFont);
			// Estimates wrapped lines as text width over available width, rounded up, times one
			// line's height. A string 300 wide and 15 high in 200 pixels gives 2 lines, so 30
			// before scaling.
			int textheight = DeviceInfo.Scale((int) size.Height*(int) Math.Ceiling(size.Width/width));
			
			// Empty text measures zero, so the row gets only 4 extra pixels, which Paint's Row2 +
			// 10 test treats as too short to draw text.
			Height  = listBox.Row2 + ((textheight == 0) ? 4: textheight);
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
            if (conversationItem.Incoming)
                BackgroundBitmap.Draw(gr, listBox, "right.png", drawRect.Left + listBox.Column1, drawRect.Top + listBox.Row1 + 4);
            else
                BackgroundBitmap.Draw(gr, listBox, "left.png", drawRect.Left + listBox.Column1, drawRect.Top + listBox.Row1 + 4);

		    string s = Program.TimeSpanString(Program.MelvolioTime, ConversationItem.When);
		    SizeF size = gr.MeasureString(s, listBox.ValueFont);
            // The time is right-aligned 8 pixels from the edge, and x also limits the name's width
            // so the two do not overlap.
            int x = drawRect.Right - (int)size.Width - 8;

		    gr.DrawString(s, listBox.ValueFont, br, x, drawRect.Top + listBox.Row1);

            string nameText = ConversationItem.Incoming ? this.Conversation.OtherParty.Name : Settings.Profile.Name ;
            // The sender name uses NameFont while the message is unread and ValueFont once it is
            // read; an empty name is not drawn.
            if (!String.IsNullOrEmpty(nameText))
            DeviceInfo.DrawText(gr, nameText,
				ConversationItem.IsRead ? listBox.ValueFont : listBox.NameFont, br, 
                new Rectangle(drawRect.Left + DeviceInfo.Scale(listBox.Column2), 
                              drawRect.Top + DeviceInfo.Scale(listBox.Row1), 
                              x - (drawRect.Left + DeviceInfo.Scale(listBox.Column2)), 
                              drawRect.Height));

			if (this.Height > listBox.Row2 + 10)
				gr.DrawString(conversationItem.Text, listBox.ValueFont, br, new RectangleF(drawRect.Left + DeviceInfo.Scale(listBox.Column1), drawRect.Top + DeviceInfo.Scale(listBox.Row2), drawRect.Width - DeviceInfo.Scale(listBox.Column1), drawRect.Height));
		}
	}
}
