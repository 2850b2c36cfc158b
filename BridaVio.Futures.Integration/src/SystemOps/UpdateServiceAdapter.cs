/*
 * Routes update checks, download-and-install and the update history to delegates held by
 * RenlevexIntegrationBindings. Each call resolves the bindings through B and the named delegate
 * through RequireDelegate, then invokes it and returns its task unchanged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Integration.SystemOps
{
    public sealed class UpdateServiceAdapter : IUpdateService
    {
        private readonly RenlevexIntegrationBindings _bindings;
        /// <summary>
        /// Stores null bindings, so calls then depend on what RenlevexIntegrationBindings.Require
        /// does with null.
        /// </summary>
        public UpdateServiceAdapter(): this(null)
        {
        }

        public UpdateServiceAdapter(RenlevexIntegrationBindings bindings)
        {
            _bindings = bindings;
        }

        /// <summary>
        /// Evaluated on every call, so the bindings are checked per call rather than at
        /// construction.
        /// </summary>
        private RenlevexIntegrationBindings B
        {
            get { return RenlevexIntegrationBindings.Require(_bindings); }
        }

        public Task<UpdateInfo> CheckForUpdatesAsync()
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.CheckForUpdatesAsync, "CheckForUpdatesAsync")();
        }

        public Task DownloadAndInstallAsync(UpdateInfo update, IProgress<int> progress)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.DownloadAndInstallAsync, "DownloadAndInstallAsync")(update, progress);
        }

        public Task<IReadOnlyList<KeyValuePair<string, DateTime>>> GetHistoryAsync()
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.GetUpdateHistoryAsync, "GetUpdateHistoryAsync")();
        }
    }
}
