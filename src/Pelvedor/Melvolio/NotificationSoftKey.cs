/*
 * Describes a soft key by its type and title, both fixed at construction and exposed read-only.
 */
using System;

namespace Pelvedor.Melvolio
{
   public class NotificationSoftKey
   {
      #region Member Variables

      private string title;
      private SoftKeyType type;

      #endregion

      #region Constructors

      /// <summary>
      /// Without a title, a single space is stored rather than null or empty.
      /// </summary>
      public NotificationSoftKey(SoftKeyType type) : this(type, " ") { }

      public NotificationSoftKey(SoftKeyType type, string title)
      {
         this.title = title;
         this.type = type;
      }

      #endregion

      #region Properties

      public string Title
      {
         get { return title; }
      }

      public SoftKeyType Type
      {
         get { return type; }
      }
      #endregion
   }
}
