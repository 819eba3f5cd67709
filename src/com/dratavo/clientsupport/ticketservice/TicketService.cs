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

  /// <remarks/>
  [System.CodeDom.Compiler.GeneratedCodeAttribute( "System.Web.Services", "2.0.50727.4016" )]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute( "code" )]
  [System.Web.Services.WebServiceBindingAttribute( Name = "TicketServiceSoap", Namespace = "http://clientsupport.example/" )]
  public partial class TicketService : System.Web.Services.Protocols.SoapHttpClientProtocol
  {
    /// <remarks/>
    public TicketService()
    {
      this.Url = "http://clientsupport.example/api/TicketService.asmx";
    }

    /// <remarks/>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute( "http://clientsupport.example/SubmitTicket", RequestNamespace = "http://clientsupport.example/", ResponseNamespace = "http://clientsupport.example/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped )]
    public SubmitTicketResult SubmitTicket( ClientSupportTicket ticket )
    {
      object[] results = this.Invoke( "SubmitTicket", new object[] { ticket } );
      return ( (SubmitTicketResult)( results[0] ) );
    }
  }

  /// <remarks/>
  [System.CodeDom.Compiler.GeneratedCodeAttribute( "System.Xml", "2.0.50727.4016" )]
  [System.SerializableAttribute()]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute( "code" )]
  [System.Xml.Serialization.XmlTypeAttribute( Namespace = "http://clientsupport.example/" )]
  public partial class ClientSupportTicket
  {
    /// <remarks/>
    public bool BypassVersionFilter { get; set; }

    /// <remarks/>
    public string ClientVersion { get; set; }

    /// <remarks/>
    public string Description { get; set; }

    /// <remarks/>
    public string PrivateData { get; set; }

    /// <remarks/>
    public int UserID { get; set; }

    /// <remarks/>
    public string UsernameOrEmail { get; set; }

    /// <remarks/>
    public string Name { get; set; }

    /// <remarks/>
    public int StackTraceHashCode { get; set; }

    /// <remarks/>
    public int TypeID { get; set; }

    /// <remarks/>
    public int PriorityID { get; set; }
  }

  /// <remarks/>
  [System.CodeDom.Compiler.GeneratedCodeAttribute( "System.Xml", "2.0.50727.4016" )]
  [System.SerializableAttribute()]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute( "code" )]
  [System.Xml.Serialization.XmlTypeAttribute( Namespace = "http://clientsupport.example/" )]
  public partial class SubmitTicketResult
  {
    /// <remarks/>
    public SubmitTicketStatus Status { get; set; }

    /// <remarks/>
    public string TicketUrl { get; set; }
  }

  /// <remarks/>
  [System.CodeDom.Compiler.GeneratedCodeAttribute( "System.Web.Services", "2.0.50727.4016" )]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute( "code" )]
  public partial class SubmitTicketCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
  {
    private object[] results;

    internal SubmitTicketCompletedEventArgs( object[] results, System.Exception exception, bool cancelled, object userState ) :
      base( exception, cancelled, userState )
    {
      this.results = results;
    }

    /// <remarks/>
    public SubmitTicketResult Result
    {
      get
      {
        this.RaiseExceptionIfNecessary();
        return ( (SubmitTicketResult)( this.results[0] ) );
      }
    }
  }
}
