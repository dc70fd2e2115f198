/*
 * Shows startup progress as a motivational message, the current step name, a "completed / total"
 * count and a bar whose width is scaled to its parent Border. From construction until the window
 * closes, a timer highlights three dots one at a time. The public update methods can be called
 * from any thread: off the UI thread they re-run themselves through Dispatcher.Invoke, which
 * blocks the caller until the update finishes. Exceptions from these UI updates are swallowed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace GTP.Windows;

/// <summary>
/// 啟動進度視窗 - 顯示激勵訊息和初始化進度
/// </summary>
public partial class StartupProgressWindow
{
    private int _currentStep;
    /// <summary>
    /// This total is the denominator for both the count text and the bar width, and completedSteps
    /// is not clamped against it.
    /// </summary>
    private int _totalSteps = 17; // 總共17個步驟
    private DispatcherTimer? _animationTimer;

    public StartupProgressWindow()
    {
        InitializeComponent();
        StartDotAnimation();
    }

    /// <summary>
    /// 設定激勵訊息
    /// </summary>
    public void SetMotivationalMessage(string message)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => SetMotivationalMessage(message));
            return;
        }

        try
        {
            MotivationalMessage.Text = message;
        }
        catch (Exception)
        {
            // 忽略UI更新錯誤
        }
    }

    /// <summary>
    /// 更新進度
    /// </summary>
    public void UpdateProgress(string stepName, int completedSteps)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => UpdateProgress(stepName, completedSteps));
            return;
        }

        try
        {
            StatusText.Text = stepName;
            _currentStep = completedSteps;
            ProgressText.Text = $"{completedSteps} / {_totalSteps}";
            
            // 更新進度條 - 需要考慮父容器的寬度
            if (ProgressBar.Parent is Border parentBorder && parentBorder.ActualWidth > 0)
            {
                // 計算進度條應該達到的長度（根據父容器實際寬度）
                var progressWidth = parentBorder.ActualWidth * completedSteps / _totalSteps;
                // ActualWidth is a double, so the width is fractional: with a parent 340 wide and
                // 5 steps done, the width is 340 × 5 / 17 = 100. If the parent has not been laid
                // out yet (ActualWidth is 0), the bar keeps its previous width.
                ProgressBar.Width = progressWidth;
            }
        }
        catch (Exception)
        {
            // 忽略UI更新錯誤
        }
    }

    /// <summary>
    /// 啟動點點動畫
    /// </summary>
    private void StartDotAnimation()
    {
        _animationTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };

        // The lambda captures dotIndex, so it keeps its value between ticks and cycles 0, 1, 2,
        // lighting Dot1, Dot2 and Dot3 in turn every 400 ms.
        var dotIndex = 0;
        _animationTimer.Tick += (s, e) =>
        {
            // 讓點點依序變亮
            Dot1.Opacity = dotIndex == 0 ? 1.0 : 0.3;
            Dot2.Opacity = dotIndex == 1 ? 1.0 : 0.3;
            Dot3.Opacity = dotIndex == 2 ? 1.0 : 0.3;
            
            dotIndex = (dotIndex + 1) % 3;
        };

        _animationTimer.Start();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopping the timer ends the ticks, so the handler no longer sets dot opacity after the
        // window has closed.
        _animationTimer?.Stop();
        base.OnClosed(e);
    }
}
