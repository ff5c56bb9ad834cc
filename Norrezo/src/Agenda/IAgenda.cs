using System.Collections.Generic;

namespace Norrezo.Agenda
{
    /// <summary>
    /// A phone book: Find gives the name stored for a number, or "" when there is none.
    /// </summary>
    public interface IAgenda
    {
        bool IsCreated { get; }
        void Create();
        void Destroy();
        string Find(string numero);
    }

    /// <summary>
    /// A phone book kept by this program: each item is { key, name, number }.
    /// </summary>
    public interface IAgendaDB
    {
        IEnumerable<string[]> Items(string filter);
        void AddItem(string nome, string numero);
        void ChangeItem(int key, string nome, string numero);
        void RemoveItem(int key);
    }

    /// <summary>
    /// A phone book kept by Outlook.
    /// </summary>
    public interface IAgendaOutlook
    {
        IEnumerable<OutlookItem> OutlookItems(string filter);
        void AddOutlookItem(OutlookItem item);
        void ChangeOutlookItem(OutlookItem item);
        void RemoveOutlookItem(OutlookItem item);
        void SyncOutlook();
    }

    /// <summary>
    /// One Outlook contact.
    /// </summary>
    public class OutlookItem
    {
    }

    /// <summary>
    /// Which Outlook number of a contact.
    /// </summary>
    public enum Original_t { Business, Home, Mobile }

    public interface IOutlookConverter
    {
        string getOriginal(OutlookItem data, Original_t type);
    }
}
