/*
 * Declares the assembly-internal solver vocabulary: seven run states, five commands including
 * None, and a controller interface that exposes a status snapshot and four request methods.
 */
namespace FormAndForce_GH
{
    internal enum SolverRunState
    {
        Idle,
        Ready,
        Preheated,
        Running,
        Completed,
        Paused,
        Faulted,
    }

    internal enum SolverCommand
    {
        None,
        Reset,
        Preheat,
        Run,
        Pause,
    }

    internal interface ISolverController
    {
        SolverStatusSnapshot Status { get; }

        void RequestReset();
        void RequestPreheat();
        void RequestRun();
        void RequestPause();
    }
}
