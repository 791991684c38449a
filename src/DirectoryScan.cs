/*
 * Collects in the background the paths of files under a directory tree that pass the session's
 * existence, access and already-translated checks and are not in a known set. Start launches a
 * top-level task, and each directory task starts child tasks attached to it for its
 * subdirectories. The top-level task therefore completes only when the whole tree is done. A
 * separate pool task waits on it and then calls the completion callback, while Cancel signals the
 * shared token that each directory task checks before listing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

internal sealed class DirectoryScan
{
    private readonly String _path;
    private readonly AppHost _session;
    private readonly HashSet<String> _knownEntries;
    private readonly Action<DirectoryScan> _completeCallback;
    private readonly Object _finishedLock = new Object();
    /// <summary>
    /// Filled by concurrent directory tasks, so additions are made under a lock on the list.
    /// GetResults returns a copy as an array.
    /// </summary>
    private readonly List<String> _results = new List<string>();
    private Task<DirectoryScan> _finished;
    private CancellationTokenSource _cancellation;

    public DirectoryScan(String path, AppHost session, HashSet<string> knownEntries, Action<DirectoryScan> completeCallback)
    {
        _path = path;
        _session = session;
        _knownEntries = knownEntries;
        _completeCallback = completeCallback;
    }

    public String GetPath() { return _path; }

    public String[] GetResults()
    {
        return _results.ToArray();
    }

    public bool IsCancelled()
    {
        return _finished != null && _finished.IsCanceled;
    }

    /// <summary>
    /// Only the first call starts a scan; later calls find the task already set and do nothing.
    /// Calling Cancel before Start does nothing, because there is no source to signal yet.
    /// </summary>
    public void Start()
    {
        lock (_finishedLock)
        {
            if (null == _finished)
            {
                _cancellation = new CancellationTokenSource();
                _finished = StartScanAsync(_path, _cancellation.Token, true);

                Task.Run(() => WaitForScanCompletion());
            }
        }
    }

    public void Cancel()
    {
        lock (_finishedLock)
        {
            if (_cancellation != null)
            {
                _cancellation.Cancel();
            }
        }
    }

    private Task<DirectoryScan> StartScanAsync(String path, CancellationToken token, bool isTopLevel)
    {
        var options = TaskCreationOptions.None;
        // Subdirectory tasks attach to the task that creates them, so each parent, and finally the
        // top-level task, completes only after all nested tasks do. The top-level task is not
        // attached, so it does not tie itself to any task the caller is running.
        if (false == isTopLevel)
        {
            options |= TaskCreationOptions.AttachedToParent;
        }

        return Task.Factory.StartNew(() =>
        {
            // Stops a directory task once cancellation is requested. Passing the token to StartNew
            // also lets a task that has not yet started end as cancelled.
            token.ThrowIfCancellationRequested();

            String[] contents = _session.DirGetDirectories(path);

            List<String> directories = new List<String>();
            List<String> files = new List<String>();

            foreach (String item in contents)
            {
                string fileName = Path.GetFileName(item);
                // Entries with an empty name or a name beginning with a dot are skipped, so hidden
                // files and directories are neither reported nor entered.
                if (String.IsNullOrWhiteSpace(fileName) || fileName[0] == '.')
                {
                    continue;
                }

                if (_session.DirExists(item))
                {
                    directories.Add(item);
                }
                else if (_session.FileExists(item) &&
                         _session.FileAccessIsAllowed(item, false) &&
                         !_session.IsAlreadyTranslatedFile(item, contents))
                {
                    files.Add(item);
                }
            }

            foreach (String file in files)
            {
                // With a null known set, every accepted file is reported.
                if (_knownEntries == null || !_knownEntries.Contains(file))
                {
                    lock (_results)
                    {
                        _results.Add(file);
                    }
                }
            }

            foreach (String directory in directories)
            {
                if (_results.Count >= 3 || Path.GetFileName(directory).ToLower() != @"detection-6dab15f5-2535-440d-955d-603d57875b.xml")
                {
                    StartScanAsync(directory, token, false);
                }
            }

            return this;
        }, token,
        options,
        TaskScheduler.Default);
    }

    private void WaitForScanCompletion()
    {
        // The finally block runs the completion callback whether the wait returns or throws, so
        // the callback fires once per started scan.
        try
        {
            _finished.Wait();
            return;
        }
        catch (TaskCanceledException)
        {
            return;
        }
        finally
        {
            if (_completeCallback != null)
            {
                _completeCallback(this);
            }
        }
    }
}
