// Stand-in for the host's SDK (the Cobra.Common.* assemblies), which cannot be had here: the types and
// members the plug-in calls, and nothing else. Services.cs holds the working stand-in services that
// the host stand-in registers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cobra.Common.Commands.Classes;
using Cobra.Common.Commands.Extern.Interfaces;
using DevExpress.Xpo;

namespace Cobra.Common
{
    /// <summary>The host's entry point to its services, window and database.</summary>
    public static class CobraMain
    {
        public static Container Container { get; } = new Container();
        public static Form MainForm { get; set; }
        public static UnitOfWorkProvider UnitOfWorkProvider { get; } = new UnitOfWorkProvider();
        public static StatusInfo CobraStatusInfo { get; } = new StatusInfo();
    }

    /// <summary>The services the host registered, by the interface they serve.</summary>
    public class Container
    {
        readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void Register<T>(T service) { services[typeof(T)] = service; }

        public T ResolveType<T>()
        {
            object s;
            if (!services.TryGetValue(typeof(T), out s))
                throw new InvalidOperationException("The host has no service " + typeof(T).Name);
            return (T)s;
        }
    }

    public class UnitOfWorkProvider
    {
        public CobraUnitOfWork DefaultUnitOfWork { get; set; }
    }

    /// <summary>The unit of work on the open database; SQLConnectionString reaches it through SqlConnection.</summary>
    public class CobraUnitOfWork : UnitOfWork
    {
        public CobraUnitOfWork(string connectionString) : base(connectionString) { }

        public string SQLConnectionString { get; set; }
    }

    public class StatusInfo
    {
        public bool DatabaseOpen { get; set; }
        public bool PbdActive { get; set; }
        public bool PbdBlacklistActive { get; set; }
    }
}

namespace Cobra.Common.Commands.Extern.Interfaces
{
    /// <summary>A plug-in the host finds through MEF; it shows the tabs.</summary>
    public interface IExternalModule
    {
        string Name { get; }
        List<Cobra.Common.Commands.Extern.Classes.RibbonTab> Tabs { get; }
    }

    public interface IExternalCommand : INotifyPropertyChanged
    {
        string Caption { get; }
        string CommandName { get; }
        bool Enabled { get; }
        string HelpId { get; }
        Image LargeIcon { get; }
        Image SmallIcon { get; }
        string Tooltip { get; }
        bool Visible { get; }
        void Execute();
        void StateChanged(CommandStates states, TaskScheduler context);
    }
}

namespace Cobra.Common.Commands.Extern.Classes
{
    public class RibbonTab
    {
        public RibbonTab(string caption) { Caption = caption; }
        public string Caption { get; }
        public List<RibbonGroup> Groups { get; } = new List<RibbonGroup>();
    }

    public class RibbonGroup
    {
        public RibbonGroup(string caption) { Caption = caption; }
        public string Caption { get; }
        public List<IExternalCommand> Commands { get; } = new List<IExternalCommand>();
    }
}

namespace Cobra.Common.Commands.Classes
{
    [Flags]
    public enum CommandStates
    {
        None = 0,
        SolutionOpen = 1,
        Hidden = 2
    }

    public class CobraCommand
    {
        public bool Enabled { get; set; }

        public class CobraChangedEvent : EventArgs
        {
            public CommandStates NewState { get; set; }
        }
    }
}

namespace Cobra.Common.Commands.Interfaces
{
    public interface IRibbonContextController
    {
        object Current { get; }
    }
}

namespace Cobra.Common.GridControls.Interfaces
{
    public interface IGridController
    {
        object GetDefaultDataSourceInfo(string tableLogicalName);
    }
}

namespace Cobra.Common.SystemInfo
{
    public interface ICobraSystemInfo
    {
        int VersionMajor { get; }
    }
}

namespace Cobra.Common.Settings.Interfaces
{
    public interface ISettings
    {
        string SystemDirectory { get; }
        /// <summary>The folder of the users' folders, ending in a separator.</summary>
        string UserDirctory { get; }
    }
}

namespace Cobra.Common.UserManagement
{
    public interface IUserManagement
    {
        User CurrentUser { get; }
    }

    public class User
    {
        public string Shortname { get; set; }
    }
}

namespace Cobra.Common.Database.Interfaces
{
    public interface IDatabaseSchema
    {
        DatabaseField GetFieldByLogicalName(string tableLogicalName, string fieldLogicalName);
        IList<DatabaseField> GetFields(string tableLogicalName);
    }

    public class DatabaseField
    {
        public string LogicalName { get; set; }
        /// <summary>Characters the field holds; 0 where the type sets no length.</summary>
        public int Length { get; set; }
        /// <summary>How the host fills the field, such as "COMPANY1,5/ZIP,3" for DUPIDENT.</summary>
        public string AutoValue { get; set; }
    }

    public interface IKeywordManager
    {
        void Bind(int addressId);
        void AddKeyword(string keyword, Cobra.Common.Database.BusinessObjects.Data.AddressScope scope);
    }
}

namespace Cobra.Common.Database.Interfaces.Data
{
    public interface IQueryController
    {
        int GetQueryAddressCount();
    }
}

namespace Cobra.Common.ParkedQueries.Interfaces
{
    public interface IQueryInfo
    {
        string QueryTableName { get; }
        IQueryManager QueryManager { get; }
    }

    public interface IQueryManager
    {
        void ResetCount();
        void TurnQueryOn(QueryViewFlags flags);
    }

    [Flags]
    public enum QueryViewFlags
    {
        None = 0,
        Addresses = 1
    }
}

namespace Cobra.Common.Database.BusinessObjects.Data
{
    public enum AddressScope
    {
        Company = 0,
        CompanyLandline = 1
    }
}

namespace Cobra.Common.Duplicates.Classes
{
    public class DuplicatesFieldDefinition
    {
        public string TableLogicalName { get; set; }
        public string FieldLogicalName { get; set; }
    }
}

namespace Cobra.Common.Duplicates.Interfaces
{
    public interface IDuplicatesController
    {
        IDuplicatesPlugin ActiveDuplicatesPlugin { get; }
    }

    public interface IDuplicatesPlugin
    {
        /// <summary>The fields it compares, by table.</summary>
        Dictionary<string, List<Cobra.Common.Duplicates.Classes.DuplicatesFieldDefinition>> GetConfiguration();
        /// <summary>The IDs of the stored addresses that match the values.</summary>
        Task<List<int>> GetDuplicatesAsync(int mode, Dictionary<string, object> values);
    }
}

namespace Cobra.Common.PersonalData.Interfaces
{
    public interface IPersonalDataController
    {
        IBlacklistController BlacklistController { get; }
    }

    public interface IBlacklistController
    {
        IEnumerable<string> BlackListFields { get; }
        /// <summary>The blocked addresses, each by its blacklist fields.</summary>
        IList<Dictionary<string, object>> BlackListEntries { get; }
        bool IsBlacklisted(Dictionary<string, object> values);
    }
}
