/*
 * Tracks one branch's game. Init reads the installed version and chooses NotInstalled, InGame or
 * ReadyToGame, adopting a game process that is already running. StartGameAsync moves to Starting,
 * gets a session, waits in the backend queue over a web socket if the session is queued, and then
 * launches the anticheat or main executable with the session token. Watch keeps the process in
 * _process and, on a background task, waits for it to exit, resets the state and runs the
 * OnGameClosedAsync handlers. _process and _gameState are shared between the caller's thread and
 * that task.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.GameService;
using Eft.Launcher.Services.SettingsService;
using Microsoft.Extensions.Logging;
using PriteRix.Models.WsMessages;
using PriteRix.WebSockets;

namespace PriteRix.Services.GameService
{
    /// <summary>
    /// The game of one branch: its installed version and state, and its process from the start (after a game
    /// session from the branch's game backend) to the exit.
    /// </summary>
    internal class GameService : IGameService
    {
        private readonly Branch _branch;
        private readonly IWebSocketClientFactory _webSocketClientFactory;
        private readonly ILogger<GameService> _logger;

        private GameState _gameState;
        /// <summary>
        /// Non-null only while a game process is watched; the watch task sets it back to null when
        /// the process exits.
        /// </summary>
        private Process _process;

        public GameService(Branch branch, IWebSocketClientFactory webSocketClientFactory, ILogger<GameService> logger)
        {
            _branch = branch;
            _webSocketClientFactory = webSocketClientFactory;
            _logger = logger;
        }

        public event Action OnLicenseAgreementAccepted;
        public event Action<Branch, GameState, GameState> OnGameStateChanged;
        public event Func<ProcessLifecycleInformation, Task> OnGameClosedAsync;

        public GameState GameState => _gameState;

        public JalmetraVersion GameVersion { get; private set; }

        public void Init()
        {
            // The version is read first, even when the game turns out not to be installed.
            GameVersion = _branch.GetGameVersion();
            if (!CheckGameIsInstalled())
            {
                SetState(GameState.NotInstalled);
                return;
            }

            if (_process == null)
            {
                // A game started before the launcher is watched like one started by it.
                var running = Process.GetProcessesByName(_branch.GetGameProcessName()).FirstOrDefault();
                if (running != null)
                {
                    Watch(running);
                    SetState(GameState.InGame);
                    return;
                }
            }

            // Example: installed, with no matching process found and none watched, the state
            // becomes ReadyToGame.
            SetState(_process == null ? GameState.ReadyToGame : GameState.InGame);
        }

        public void AcceptLicenseAgreement()
        {
            OnLicenseAgreementAccepted?.Invoke();
        }

        public bool CheckGameIsInstalled()
        {
            return _branch.CheckIsGameInstalled();
        }

        public async Task StartGameAsync()
        {
            // Both checks are needed. Starting covers the time spent waiting for the session or
            // the queue, before any process exists.
            if (_process != null || _gameState == GameState.Starting)
                throw new GameServiceException(JalmetraExceptionCode.ForbiddenToRunMultipleGames, _branch.ToString());

            var rootDir = _branch.GetGameRootDir();
            if (rootDir == null || !System.IO.Directory.Exists(rootDir))
                throw new GameServiceException(JalmetraExceptionCode.GameRootDirectoryWasNotFound, rootDir);
            var mainExeFilePath = _branch.GetGameMainExeFilePath();

            // The state is set before the first await, so a second call made meanwhile fails the
            // guard above.
            SetState(GameState.Starting);
            try
            {
                // CancellationToken.None means the session request cannot be cancelled from here.
                var session = await _branch.GameBackendService.GetGameSessionAsync(GameVersion, _branch.Name, CancellationToken.None);
                if (session.Queued)
                {
                    await WaitInQueueAsync(session);
                }

                // The anticheat executable is launched in place of the main one whenever the
                // branch reports one; the path is passed through WithoutLongPathPrefix.
                var filePath = (_branch.TryGetGameAnticheatFilePath(out var anticheatFilePath) ? anticheatFilePath : mainExeFilePath)
                    .WithoutLongPathPrefix();
                // The session value reaches the game only as the -token= command-line argument.
                var startInfo = new ProcessStartInfo(filePath, $"-token={session.Session}")
                {
                    WorkingDirectory = rootDir.WithoutLongPathPrefix(),
                    UseShellExecute = _branch.RunAsAdmin,
                    Verb = _branch.RunAsAdmin ? "runas" : string.Empty
                };
                Watch(Process.Start(startInfo));
                SetState(GameState.InGame);
            }
            catch (Exception e) when (!(e is JalmetraException))
            {
                _logger.LogError(e, "Starting the game failed");
                SetState(GameState.ReadyToGame);
                throw new GameServiceException(JalmetraExceptionCode.ErrorWhileStartingTheGame, e.Message);
            }
            catch (Exception)
            {
                SetState(GameState.ReadyToGame);
                throw;
            }
        }

        public void CloseGame()
        {
            // A local copy is used because the watch task can set _process to null at any moment.
            var process = _process;
            if (process == null)
                return;
            try
            {
                // Killing a process that has already exited throws InvalidOperationException,
                // which is ignored below. The state is not changed here; the watch task changes it
                // when WaitForExit returns.
                process.Kill();
                process.WaitForExit();
            }
            catch (InvalidOperationException)
            {
                // The game has already exited.
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Closing the game failed");
                throw new GameServiceException(JalmetraExceptionCode.ErrorDuringClosingTheGame, e.Message);
            }
        }

        public void Dispose()
        {
            // Only the process handle is released; the game is not stopped.
            _process?.Dispose();
        }

        /// <summary>
        /// A queued session may start the game once the game backend's queue channel says the waiting is over.
        /// </summary>
        private async Task WaitInQueueAsync(GameSessionInfo session)
        {
            _logger.LogInformation("The game session is queued at {Position}, about {Estimate} s", session.Position, session.Estimate);
            Uri channelUri;
            try
            {
                // Any failure to get the channel address becomes ErrorGettingWsChannel.
                channelUri = await _branch.GameBackendService.GetWsQueueChannel();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Getting the queue channel failed");
                throw new GameServiceException(JalmetraExceptionCode.ErrorGettingWsChannel, e.Message);
            }

            // The channel is disposed once the completion message is received or the wait throws.
            using (var channel = _webSocketClientFactory.CreateChannel(channelUri))
            {
                var completed = await channel.WaitForMessageAsync<QueueWaitingCompletedWsMessage>();
                _logger.LogInformation("The queue waiting is completed; the game starts within {Seconds} s", completed.TimeToStartGameSec);
            }
        }

        /// <summary>
        /// The process is stored synchronously, so callers see it as running right away. The exit
        /// handling runs on a thread-pool task.
        /// </summary>
        private void Watch(Process process)
        {
            _process = process;
            Task.Run(async () =>
            {
                process.WaitForExit();
                // ExitCode is read before Dispose releases the process.
                var exitCode = process.ExitCode;
                // Clearing the field before SetState lets OnGameStateChanged handlers start the
                // game again without hitting the running-game guard.
                _process = null;
                process.Dispose();
                _logger.LogInformation("The game exited with code {ExitCode}", exitCode);
                SetState(CheckGameIsInstalled() ? GameState.ReadyToGame : GameState.NotInstalled);

                var information = new ProcessLifecycleInformation { ExitCode = exitCode };
                // GetInvocationList is used so each async handler is awaited in turn; invoking the
                // multicast delegate directly would give back only the last handler's Task. A
                // failing handler is logged, and the rest still run.
                foreach (var handler in OnGameClosedAsync?.GetInvocationList().Cast<Func<ProcessLifecycleInformation, Task>>()
                                        ?? Enumerable.Empty<Func<ProcessLifecycleInformation, Task>>())
                {
                    try
                    {
                        await handler(information);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "A game-closed handler failed");
                    }
                }
            });
        }

        /// <summary>
        /// The event is raised even when the state does not change, on whichever thread calls this,
        /// including the watch task.
        /// </summary>
        private void SetState(GameState state)
        {
            var oldState = _gameState;
            _gameState = state;
            OnGameStateChanged?.Invoke(_branch, oldState, state);
        }
    }
}
