using System;

namespace Pelvedor.Melvolio
{
   /// <summary>
   /// Represents a Melvolio advertisement.
   /// </summary>
   public class Advert
   {
      #region Private Fields

      /// <summary>
      /// The constructor assigns nothing, so the DateTime fields stay DateTime.MinValue and the
      /// strings null until set.
      /// </summary>
      private DateTime _when;
      private string _text;
      private DateTime _expires;
      private string _url;

      #endregion

      /// <summary>
      /// Properties are filled one by one; nothing checks that Expires comes after When.
      /// </summary>
      public Advert() { }

      #region Public Properties

      /// <summary>
      /// Gets or sets when the advert was sent.
      /// </summary>
      public DateTime When
      {
         get { return _when; }
         set { _when = value; }
      }

      /// <summary>
      /// Gets or sets the advert text.
      /// </summary>
      public string Text
      {
         get { return _text; }
         set { _text = value; }
      }

      /// <summary>
      /// Gets or sets the date/time that the Advert expires.
      /// </summary>
      public DateTime Expires
      {
         get { return _expires; }
         set { _expires = value; }
      }

      /// <summary>
      /// Gets or sets the Advert URL.
      /// </summary>
      public string Url
      {
         get { return _url; }
         set { _url = value; }
      }
      #endregion
   }
}
