namespace Norrezo.MesaMP.Com32.Network
{
    internal delegate void NetworkPacketEvent(NetProt decoder);

    /// <summary>Opening of a console's session with the server.</summary>
    public enum NetProtOpen { RequestVersion = 0, VersionInfo, BeginFiles, Setup, Reject, AskFiles, EndFiles }

    /// <summary>Call-record tables kept by the server.</summary>
    public enum NetProtBilhete { AskTables = 0, Tabela, FimTabelas, AskTable, EndFile, Erro }

    /// <summary>Changes the server sends while a console is open.</summary>
    public enum NetProtUpdate { ClientData = 0, Refresh, Agenda, Names }

    /// <summary>Chat between consoles, routed by the server.</summary>
    public enum NetProtChat { Peers = 0, EndPeers, Logon, Logoff, UpdateStatus, UpdateBlob, Invite, Message, Bye }
}
