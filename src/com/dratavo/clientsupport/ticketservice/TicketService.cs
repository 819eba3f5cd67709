using System;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Dratavo.FenlaLia.Common.com.dratavo.clientsupport.ticketservice
{
  /// <remarks/>
  [System.CodeDom.Compiler.GeneratedCodeAttribute( "System.Web.Services", "2.0.50727.4016" )]
  public delegate void SubmitTicketCompletedEventHandler( object sender, SubmitTicketCompletedEventArgs e );

  /// <remarks/>
  [System.CodeDom.Compiler.GeneratedCodeAttribute( "System.Xml", "2.0.50727.4016" )]
  [System.SerializableAttribute()]
  [System.Xml.Serialization.XmlType(Namespace="http://clientsupport.example/")]
  public enum SubmitTicketStatus
  {
    /// <remarks/>
    Successful,

    /// <remarks/>
    OutOfDateClient,

    /// <remarks/>
    UnknownUser,

    /// <remarks/>
    UnknownProductVersion,

    /// <remarks/>
    UnknownError,
  }
}
