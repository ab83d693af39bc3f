using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Pseudorandom.Common.WorkflowManagement
{
    /// <summary>
    /// Manages the download of workflows from repositories.
    /// Currently uses 
    /// https://api.github.com/repos/Pridefen/pt-essential-workflows/contents
    /// but allows room for extension.
    /// </summary>
    public class WorkflowLibrary
    {
        // Directory where managed workflows live:
        private readonly string _managedWorkflowsDir;

        // Dictionary mapping repo names to repo urls:
        private readonly Dictionary<string, string> _repositories;
        /// <summary>
        /// Shared by every download; request headers set on it apply to all later requests.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ILogger _log;
        /// <summary>
        /// Repository names in the Workflow Library.
        /// </summary>
        public List<string> RepositoryNames => _repositories.Keys.ToList();

        /// <summary>
        /// Initializes WorkflowLibrary.
        /// </summary>
        public WorkflowLibrary()
        {
            // Requires CentralManager to be initialized before any WorkflowLibrary is constructed.
            _log = BaseManagerSingleton<CentralManager>.Instance.loggerFactory.CreateLogger<WorkflowLibrary>();

            // Spin up a directory to house our workflow frames:
            _managedWorkflowsDir = FilesysUtil.AppDataSubfolder("managed_workflows");

            _repositories = new Dictionary<string, string>();
            _httpClient = new HttpClient();

            // Add the official essential repository:
            AddRepository("pt-essential-workflows", $"{Properties.Settings.Default.GitHubApiBaseUrl}/repos/Pridefen/pt-essential-workflows");
        }

        /// <summary>
        /// Names are unique keys; the local folder for a repository is created as soon as it is
        /// registered.
        /// </summary>
        private void AddRepository(string name, string url)
        {
            // A duplicate name throws rather than replacing the URL, so the constructor's own
            // registration cannot be silently overwritten.
            if (_repositories.ContainsKey(name))
            {
                throw new InvalidOperationException($"Repository with name {name} already exists.");
            }
            _repositories[name] = url;
            string repoDir = Path.Combine(_managedWorkflowsDir, name);
            FilesysUtil.EnsureDirectoryExists(repoDir);
        }

        /// <summary>
        /// Downloads workflows from all repositories.
        /// </summary>
        public async Task<bool> DownloadWorkflowsFromAllRepos()
        {
            bool allSuccess = true;
            // Repositories are fetched one after another; a failure in one does not stop the rest,
            // it only makes the overall result false.
            foreach (var repo in _repositories.Keys)
            {
                if (!await DownloadWorkflowsFromRepo(repo))
                {
                    allSuccess = false;
                }
            }
            return allSuccess;
        }

        /// <summary>
        /// Downloads workflows from a specific repository,
        /// overwriting any existing workflows in local directory.
        /// </summary>
        /// <param name="repositoryName">The name of the repository.</param>
        public async Task<bool> DownloadWorkflowsFromRepo(string repositoryName)
        {
            // Unknown names are logged and reported as false, unlike GetWorkflowFilePathsInRepo,
            // which throws.
            if (!_repositories.ContainsKey(repositoryName))
            {
                _log.LogError($"Repository with name {repositoryName} does not exist.");
                return false;
            }

            string repoUrl = _repositories[repositoryName];

            string localRepoDir = FilesysUtil.EnsureDirectoryExists(Path.Combine(_managedWorkflowsDir, repositoryName));

            // Modify the repoUrl to use the Content API
            string repoContentUrl = $"{repoUrl}/contents";

            try
            {
                // Set User-Agent for the request
                _httpClient.DefaultRequestHeaders.Add("User-Agent", "PseudorandomPlugin");

                // The contents endpoint lists only the top level of the repository, one JSON entry
                // per file or folder.
                var response = await _httpClient.GetAsync(repoContentUrl);
                response.EnsureSuccessStatusCode();

                // Parsing happens before any local file is deleted, so a failed request or
                // malformed listing leaves the previous download in place.
                var jsonResponse = JArray.Parse(await response.Content.ReadAsStringAsync());

                // Delete all files in the local directory
                DirectoryInfo di = new DirectoryInfo(localRepoDir);
                // Only files directly in the folder are removed; subfolders survive and are still
                // searched by GetWorkflowFilePathsInRepo.
                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();
                }

                int jsonFileCount = 0;
                foreach (var item in jsonResponse)
                {
                    var downloadUrl = item["download_url"]?.ToString();
                    var fileName = item["name"]?.ToString();

                    // Entries without a download URL, such as folders, are skipped and not
                    // written.
                    if (!string.IsNullOrEmpty(downloadUrl) && !string.IsNullOrEmpty(fileName))
                    {
                        // The name from the listing is joined to the local folder as given.
                        string localFilePath = Path.Combine(localRepoDir, fileName);
                        // Asynchronously download file content
                        byte[] fileBytes = await _httpClient.GetByteArrayAsync(downloadUrl);

                        // Use Task.Run to run File.WriteAllBytes in the background
                        await Task.Run(() =>
                        {
                            File.WriteAllBytes(localFilePath, fileBytes);
                        });
                        
                    }
                    // Counts every listed entry whose name ends in .json, whether or not it was
                    // downloaded; a null name throws and lands in the general catch.
                    if (fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    {
                        jsonFileCount++;
                    }
                }
                // Example: a listing with three .json files and a README logs 3.
                _log.LogInformation($"Downloaded {jsonFileCount} fresh workflows from '{repositoryName}'.");
                return true;
            }
            catch (HttpRequestException ex)
            {
                // Network failures log only at debug level so offline use is quiet; a partial
                // download may already have removed older files.
                _log.LogDebug("HttpRequestException downloading workflows from repository, likely due to lack of internet connection: '" +
                    repositoryName + "': " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                _log.LogError(ex,"Unexpected error occurred while downloading workflows from repository '" +
                    repositoryName + "': " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Gets the file paths of all workflows in a specific repository.
        /// </summary>
        public List<string> GetWorkflowFilePathsInRepo(string repositoryName)
        {
            if (!_repositories.ContainsKey(repositoryName))
            {
                throw new InvalidOperationException($"Repository with name {repositoryName} does not exist.");
            }

            string repoDir = Path.Combine(_managedWorkflowsDir, repositoryName);
            if (!FilesysUtil.IsValidDirectory(repoDir))
            {
                throw new DirectoryNotFoundException($"Directory for repository {repositoryName} does not exist.");
            }

            // Returns every .json file in the repository folder and its subfolders, including any
            // left from earlier downloads.
            return Directory.GetFiles(repoDir, "*.json", SearchOption.AllDirectories).ToList();
        }
    }

}
