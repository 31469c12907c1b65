/*
 * Shows one conversation with another device's owner and lets the user add to it. OnLoad fills the
 * list from Conversation.Items, marks them read and subscribes to MelvolioMessageList.NewMessage
 * until the form closes. That event may arrive on another thread, so matching messages are posted
 * to the UI thread with BeginInvoke before being added. Sending builds a ChatMessage here, stores
 * it in the conversation and hands it to Program.MelvolioComms. Every row passes through AddRow,
 * which measures it before it enters the list.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// One conversation: its messages, oldest first, over a box for a new one. Messages are
    /// marked read once shown, and new ones for this conversation appear while it is open.
    /// </summary>
    public class FormConversation : Form
    {
        private IContainer components;
        private MainMenu mainMenu1;
        private MenuItem menuItemBack;
        private MenuItem menuItemSend;
        private Header header1;
        private CustomListBox lstMessages;
        private TextBox txtMessage;

        private readonly Conversation conversation;

        /// <summary>
        /// BeginInvoke needs a delegate type whose signature matches OnNewMessage.
        /// </summary>
        private delegate void NewMessageCallback(ChatMessage msg);

        public FormConversation(Conversation c)
        {
            this.InitializeComponent();
            this.conversation = c;
            // The header is filled once here; later changes to the other party's name do not
            // update it.
            this.header1.Text = c.OtherParty.Name;
        }

        #region Event Handlers

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Existing messages are added before MarkRead, so everything already stored counts as
            // shown.
            foreach (ChatMessage msg in this.conversation.Items)
            {
                this.AddRow(msg);
            }
            this.MarkRead();
            // Subscribed only after the stored messages are listed, and removed again in
            // FormConversation_Closing.
            MelvolioMessageList.NewMessage += MelvolioMessageList_NewMessage;
            this.txtMessage.Focus();
        }

        private void FormConversation_Closing(object sender, CancelEventArgs e)
        {
            MelvolioMessageList.NewMessage -= MelvolioMessageList_NewMessage;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            BackgroundBitmap.DrawHooBackground(e.Graphics, this);
        }

        private void MelvolioMessageList_NewMessage(object sender, ChatMessageEventArgs e)
        {
            // Only messages whose sender is the other party belong here; messages sent from this
            // form are added directly by menuItemSend_Click.
            if (e.Message.FromAddress == this.conversation.OtherParty.Address)
            {
                try
                {
                    // BeginInvoke throws InvalidOperationException when the window handle is gone,
                    // for example while the form closes; the message is then not shown here.
                    this.BeginInvoke(new NewMessageCallback(OnNewMessage), new object[] { e.Message });
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        private void OnNewMessage(ChatMessage msg)
        {
            this.AddRow(msg);
            // The new message is on screen, so it is marked read at once.
            this.MarkRead();
        }

        /// <summary>
        /// Sends the typed text as a chat message from this phone to the other party: it joins the
        /// conversation, which is saved, and is queued for the server at once.
        /// </summary>
        private void menuItemSend_Click(object sender, EventArgs e)
        {
            string text = this.txtMessage.Text.Trim();
            // Whitespace-only input is trimmed to empty and ignored.
            if (text.Length == 0)
            {
                return;
            }
            // The message id is a fresh Guid; the sender is this phone's Bluetooth address and the
            // current profile name.
            ChatMessage msg = new ChatMessage(Program.MelvolioTime, text, Program.BluetoothAddress,
                this.conversation.OtherParty.Address, Guid.NewGuid().ToString(), Settings.Profile.Name);
            // When AddItem returns false, the conversation is not saved and no row is added, but
            // the message is still queued below.
            if (this.conversation.AddItem(msg))
            {
                this.conversation.Save();
                this.AddRow(msg);
            }
            Settings.LastChatMessage = Program.MelvolioTime;
            Program.MelvolioComms.Enqueue(msg);
            Program.CommsNow();
            // Cleared only after queueing, so the text is still in the box while the message is
            // built.
            this.txtMessage.Text = "";
        }

        private void menuItemBack_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        #endregion

        private void AddRow(ChatMessage msg)
        {
            ConversationItemListItem item = new ConversationItemListItem(this.conversation, msg);
            using (Graphics g = this.CreateGraphics())
            {
                // Measured with the list's client width minus the Column1 indent, so the row's
                // height is known before it is added.
                item.MeasureItem(g, this.lstMessages, this.lstMessages.ClientSize.Width - this.lstMessages.Column1);
            }
            this.lstMessages.Add(item);
            // Selecting the last row scrolls the list to the newest message.
            this.lstMessages.Select(this.lstMessages.Items.Count - 1);
        }

        /// <summary>
        /// Marks the shown messages read and saves the conversation when that changed anything.
        /// </summary>
        private void MarkRead()
        {
            // Skips the loop and the save when nothing is unread.
            if (this.conversation.NumberOfUnreadItems > 0)
            {
                foreach (ChatMessage msg in this.conversation.Items)
                {
                    // Every item is marked, including those sent from this phone.
                    msg.IsRead = true;
                }
                this.conversation.Save();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItemBack = new System.Windows.Forms.MenuItem();
            this.menuItemSend = new System.Windows.Forms.MenuItem();
            this.header1 = new Pelvedor.Melvolio.Header();
            this.lstMessages = new Pelvedor.Melvolio.CustomListBox();
            this.txtMessage = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.menuItemBack);
            this.mainMenu1.MenuItems.Add(this.menuItemSend);
            // 
            // menuItemBack
            // 
            this.menuItemBack.Text = "Back";
            this.menuItemBack.Click += new System.EventHandler(this.menuItemBack_Click);
            // 
            // menuItemSend
            // 
            this.menuItemSend.Text = "Send";
            this.menuItemSend.Click += new System.EventHandler(this.menuItemSend_Click);
            // 
            // header1
            // 
            this.header1.AnimateIcon = false;
            this.header1.Dock = System.Windows.Forms.DockStyle.Top;
            this.header1.ForeColor = System.Drawing.Color.Black;
            this.header1.LargeFont = Program.NormalBoldFont;
            this.header1.Location = new System.Drawing.Point(0, 0);
            this.header1.Name = "header1";
            this.header1.Size = new System.Drawing.Size(240, 52);
            this.header1.SmallFont = Program.SmallNormalFont;
            this.header1.TabIndex = 0;
            this.header1.TabStop = false;
            this.header1.Text = "Chat";
            this.header1.Text2 = null;
            // 
            // lstMessages
            // 
            this.lstMessages.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lstMessages.Column1 = 4;
            this.lstMessages.Column2 = 24;
            this.lstMessages.EmptyMessage = "No messages yet.";
            this.lstMessages.Location = new System.Drawing.Point(0, 52);
            this.lstMessages.Name = "lstMessages";
            this.lstMessages.Row1 = 2;
            this.lstMessages.Row2 = 20;
            this.lstMessages.ShowSeparators = true;
            this.lstMessages.Size = new System.Drawing.Size(240, 186);
            this.lstMessages.TabIndex = 1;
            // 
            // txtMessage
            // 
            this.txtMessage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtMessage.Location = new System.Drawing.Point(2, 240);
            this.txtMessage.Name = "txtMessage";
            this.txtMessage.Size = new System.Drawing.Size(236, 24);
            this.txtMessage.TabIndex = 2;
            // 
            // FormConversation
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(131F, 131F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(240, 266);
            this.Controls.Add(this.lstMessages);
            this.Controls.Add(this.txtMessage);
            this.Controls.Add(this.header1);
            this.Menu = this.mainMenu1;
            this.Name = "FormConversation";
            this.Text = "Chat";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.FormConversation_Closing);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
