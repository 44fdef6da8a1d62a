/*
 * Keeps a screen's ProcessTime text ("N seconds") current while a job runs. StartTimer starts from
 * zero, ToggleTimer pauses and resumes, and StopTimer leaves the last time shown.
 */
using System.Diagnostics;

namespace Email_Manager_Pro.Services.GeneralFunctions;

public interface ITimerServiceContract
{
    string ProcessTime { get; set; }
}

public class TimerService
{
    private readonly ITimerServiceContract viewModel;
    private readonly Stopwatch stopwatch = new();
    private readonly System.Timers.Timer timer = new(1000);

    public TimerService(ITimerServiceContract viewModel)
    {
        this.viewModel = viewModel;
        timer.Elapsed += (_, _) => ShowTime();
    }

    public void StartTimer()
    {
        stopwatch.Restart();
        ShowTime();
        timer.Start();
    }

    public void StopTimer()
    {
        timer.Stop();
        stopwatch.Stop();
        ShowTime();
    }

    public void ToggleTimer()
    {
        if (stopwatch.IsRunning)
        {
            stopwatch.Stop();
            timer.Stop();
        }
        else
        {
            stopwatch.Start();
            timer.Start();
        }
    }

    private void ShowTime() => viewModel.ProcessTime = $"{(int)stopwatch.Elapsed.TotalSeconds} seconds";
}
