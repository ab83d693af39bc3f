// Stand-in for the Rhino host's RhinoCommon API (not served as a package): the plug-in base class and
// licensing types. There is no licence server here: GetLicense always refuses and never hands out a
// lease. The Host* members are how a host program (or a test) loads a plug-in and asks it to write or
// read its part of a document.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino.Commands;
using Rhino.FileIO;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { ErrorShowDialog = 0, Success = 1, ErrorNoDialog = 2 }

    [Flags]
    public enum LicenseCapabilities { NoCapabilities = 0, CanBeSpecified = 1, CanBeEvaluated = 2, SupportsRhinoAccounts = 8, SupportsStandalone = 16 }

    public enum ValidateResult { Success = 1, ErrorShowMessage = 2, ErrorHideMessage = 3 }

    /// <summary>What a product-key check gives back.</summary>
    public class LicenseData
    {
        public LicenseData() { }
    }

    /// <summary>A licence leased to a user of a Rhino account.</summary>
    public class LicenseLease
    {
        public LicenseLease(string productId, string groupName, string groupId, string userName, string userId,
                            string productTitle, string productVersion, string productEdition, string leaseId,
                            DateTime issuedAt, DateTime expiration)
        {
            ProductId = productId; GroupName = groupName; GroupId = groupId; UserName = userName; UserId = userId;
            ProductTitle = productTitle; ProductVersion = productVersion; ProductEdition = productEdition; LeaseId = leaseId;
            IssuedAt = issuedAt; Expiration = expiration;
        }

        public string ProductId { get; }
        public string GroupName { get; }
        public string GroupId { get; }
        public string UserName { get; }
        public string UserId { get; }
        public string ProductTitle { get; }
        public string ProductVersion { get; }
        public string ProductEdition { get; }
        public string LeaseId { get; }
        public DateTime IssuedAt { get; }
        public DateTime Expiration { get; }
    }

    public class LicenseLeaseChangedEventArgs : EventArgs
    {
        public LicenseLeaseChangedEventArgs(LicenseLease lease) { Lease = lease; }
        public LicenseLease Lease { get; }
    }

    public delegate ValidateResult ValidateProductKeyDelegate(string licenseKey, out LicenseData licenseData);

    public delegate void OnLeaseChangedDelegate(LicenseLeaseChangedEventArgs args, out System.Drawing.Icon icon);

    public abstract class PlugIn
    {
        static readonly List<PlugIn> s_plugIns = new List<PlugIn>();

        protected PlugIn()
        {
            lock (s_plugIns) s_plugIns.Add(this);
        }

        /// <summary>The plug-in's id: the Guid attribute of its assembly, else of its class.</summary>
        public Guid Id
        {
            get
            {
                var attr = GetType().Assembly.GetCustomAttribute<System.Runtime.InteropServices.GuidAttribute>()
                           ?? GetType().GetCustomAttribute<System.Runtime.InteropServices.GuidAttribute>();
                return attr != null && Guid.TryParse(attr.Value, out var id) ? id : GetType().GUID;
            }
        }

        /// <summary>The plug-in assembly's version.</summary>
        public string Version
        {
            get
            {
                var asm = GetType().Assembly;
                return asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                       ?? asm.GetName().Version?.ToString() ?? "0.0.0.0";
            }
        }

        /// <summary>Path of the assembly of the plug-in with this id, or null when no such plug-in exists.</summary>
        public static string PathFromId(Guid pluginId)
        {
            PlugIn p;
            lock (s_plugIns) p = s_plugIns.LastOrDefault(x => x.Id == pluginId);
            var location = p?.GetType().Assembly.Location;
            return string.IsNullOrEmpty(location) ? null : location;
        }

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }
        protected virtual bool ShouldCallWriteDocument(FileWriteOptions options) => false;
        protected virtual void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) { }
        protected virtual void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) { }

        /// <summary>
        /// Asks the licence system for a licence. There is no licence system on this host: the answer
        /// is always no (false), and neither delegate is ever called.
        /// </summary>
        protected bool GetLicense(LicenseCapabilities licenseCapabilities, string textMask,
                                  ValidateProductKeyDelegate validateProductKeyDelegate, OnLeaseChangedDelegate leaseChangedDelegate)
            => false;

        /// <summary>
        /// Host: loads the plug-in as Rhino does: makes one instance of each command class in the
        /// plug-in's assembly, then calls OnLoad.
        /// </summary>
        public LoadReturnCode HostLoad(out string errorMessage)
        {
            foreach (var type in GetType().Assembly.GetTypes())
                if (typeof(Command).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
                    Activator.CreateInstance(type);
            errorMessage = "";
            return OnLoad(ref errorMessage);
        }

        /// <summary>Host: calls OnShutdown.</summary>
        public void HostShutdown() => OnShutdown();

        /// <summary>Host: lets the plug-in write its document data (if it wants to); true when it wrote.</summary>
        public bool HostWriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options)
        {
            if (!ShouldCallWriteDocument(options)) return false;
            WriteDocument(doc, archive, options);
            return true;
        }

        /// <summary>Host: lets the plug-in read back what it wrote.</summary>
        public void HostReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options)
            => ReadDocument(doc, archive, options);
    }
}
