using System;
using System.IO;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.InternalBackend;
using UnityEngine;

namespace BelvoTo.ContentSystem.DataManagement
{
    /// <summary>
    /// Gets content files from the backend into a cache kept by file and revision, and builds the
    /// models of model files.
    /// </summary>
    public class LoadingSystem
    {
        private readonly string _cacheFolder = Path.Combine(Application.temporaryCachePath, "Content");
        private int _generation;

        public LoadingSystem(StorageManager storageManager)
        {
            StorageManager = storageManager;
        }

        public StorageManager StorageManager { get; }

        /// <summary>
        /// True once a download has failed, until the callbacks are cleared.
        /// </summary>
        public bool ContentLoadFailed { get; private set; }

        /// <summary>
        /// Drops the callbacks of the requests under way and forgets failures.
        /// </summary>
        public void ClearAllCallbacks()
        {
            _generation++;
            ContentLoadFailed = false;
        }

        /// <param name="useCache">Takes the cached copy of the file's revision, when there is one, without downloading.</param>
        /// <param name="modelParent">Where a model built from the file is placed; at the root when null.</param>
        public void GetContent(ContentSetup setup, OperationPriority priority, bool useCache, Action<ContentSetup> onLoaded,
            Action<PelberiaHttpError> onError, Action onProcessStarted = null, Transform modelParent = null)
        {
            onProcessStarted?.Invoke();
            if (setup.File == null)
            {
                // New content has no file yet: there is nothing to get.
                onLoaded(setup);
                return;
            }
            string path = Path.Combine(_cacheFolder, setup.File.id, setup.File.revision.ToString());
            int generation = _generation;
            void Loaded()
            {
                setup.CachePath = path;
                setup.SavedRevision = setup.File.revision;
                if (setup.File.fileName.EndsWith(".model"))
                {
                    setup.Model = ModelViewer.Build(File.ReadAllText(path));
                    setup.Model.transform.SetParent(modelParent, false);
                }
                onLoaded(setup);
            }

            if (useCache && File.Exists(path))
            {
                Loaded();
                return;
            }
            StorageManager.DownloadFile(setup.File, bytes =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, bytes);
                if (generation == _generation)
                {
                    Loaded();
                }
            }, error =>
            {
                if (generation == _generation)
                {
                    ContentLoadFailed = true;
                    onError(error);
                }
            });
        }
    }
}
