// Stand-in for the maker's PnP library: the entities and the sync-side base that the two parts use.
using System;
using System.Collections.Generic;
using CORE;
using CORE.Enums;
using CORE.Interfaces;
using CORE.RequestAndResponses;
using CORE.Support;
using CORE.Synchronizing;
using Newtonsoft.Json.Linq;

namespace PnP
{
    public enum TestOrderStatus
    {
        Received = 0,
        InProgress,
        Finalized
    }

    public class FacilityInfo : CoreEntity
    {
        public string LimsId { get; set; }
        public PortalStatus InternalStatus { get; set; }
    }

    public class ContactInfo : CoreEntity
    {
        public Guid Id { get; set; }
        public string FacilityKey { get; set; }
        public string ContactType { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Address { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string Country { get; set; }
        public string Email { get; set; }
        public string Npi { get; set; }
        public string PhoneMain { get; set; }
        public string PhoneFax { get; set; }
    }

    public class TestOrderInfo : CoreEntity
    {
        public TestOrderStatus Status { get; set; }
        public bool NeedsReSynced { get; set; }
        public string Outcome { get; set; }
        public string OutcomePending { get; set; }
        public string FacilityKey { get; set; }
        public string ContactKey { get; set; }
        public string ContactFirstName { get; set; }
        public string ContactLastName { get; set; }
        public string ContactAddress { get; set; }
        public string ContactAddress2 { get; set; }
        public string ContactCity { get; set; }
        public string ContactState { get; set; }
        public string ContactZipCode { get; set; }
        public string ContactCountry { get; set; }
        public string ContactEmail { get; set; }
        public string ContactNpi { get; set; }
        public string ContactPhoneMain { get; set; }
        public string ContactPhoneFax { get; set; }
        public string PhysicianKey { get; set; }
        public string PhysicianFirstName { get; set; }
        public string PhysicianLastName { get; set; }
        public string PhysicianAddress { get; set; }
        public string PhysicianAddress2 { get; set; }
        public string PhysicianCity { get; set; }
        public string PhysicianState { get; set; }
        public string PhysicianZipCode { get; set; }
        public string PhysicianCountry { get; set; }
        public string PhysicianEmail { get; set; }
        public string PhysicianNpi { get; set; }
        public string PhysicianPhoneMain { get; set; }
        public string PhysicianPhoneFax { get; set; }
    }

    public class ReportInfo : CoreEntity
    {
        public string AttachedToClientKey { get; set; }
        public string AttachedToEntity { get; set; }
        public string AttachedToKey { get; set; }
        public string AttachedToRepo { get; set; }
        public string TypeOfReport { get; set; }
        public string Outcome { get; set; }
        public DateTime DateReceived { get; set; }
        public byte[] AttachmentFileBytes { get; set; }
    }
}

namespace PnP.SyncSide
{
    /// <summary>
    /// What the sync service calls on a part's client side.
    /// </summary>
    public interface IClientAccess
    {
        MessageResponse IsOnline();
        MessageResponse SubmitNewOrder(Dictionary<string, object> slimOrder, Dictionary<string, object> fullOrder);
        void SetArchiveJournalRecord(string journalKey);
    }

    public class ClientSynchronizerSetup
    {
        public string AppId { get; set; }
        public SynchronizerSettings Settings { get; set; }
        public CoreConnectionV8 CoreConnection { get; set; }
        public ILogger Logger { get; set; }
    }

    /// <summary>
    /// The base of a part's synchronizer, which the sync service loads.
    /// </summary>
    public abstract class DataSynchronizer
    {
        public ClientSynchronizerSetup SetupInfo { get; private set; }
        public abstract string SupportEmailAddress { get; }
        public abstract IClientAccess DataAccess { get; }

        public virtual void Setup(ClientSynchronizerSetup setupInfo)
        {
            SetupInfo = setupInfo;
        }

        public abstract List<JournalIndex> GetNextJournals();
        public abstract JObject UpdateCoreJournalItem(JournalIndex journal, JObject coreItem);
    }
}
