/*
 * Plays a looping frame-by-frame preview of a Render3dSeries on a WPF DispatcherTimer and exposes
 * start and stop as bindable commands. StartPreview builds an ActivePreview, and its timer feeds a
 * wrapping frame index to the series' preview interpolator. StopPreview tears the preview down and
 * returns the series to frame 0. At most one preview is held at a time. Each start or stop raises
 * an event that says whether the frame rate counts as interactive, then asks WPF to requery
 * command state.
 */
using Zenlelio.Micro.Reflection;
using Zenlelio.Micro.Diagnostics;
using Zenlelio.Micro.Imaging3D.ViewModels;
using System;
using System.Text;
using System.Windows.Input;
using System.Windows.Threading;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
  internal sealed class CalneraSeriesPreview : ISeriesPreview, IDisposable
  {
    #region Fields

    [NotNull]
    private readonly RelayCommand<Render3dSeries> startPreviewCommand;

    [NotNull]
    private readonly RelayCommand        stopPreviewCommand;

    private static readonly ILog2 Log = Log4NetWrapper.GetLogger(typeof(CalneraSeriesPreview));

    /// <summary>
    /// This is null until a preview starts and again after StopPreview. IsPreviewEnabled also
    /// requires the held preview's timer to be running.
    /// </summary>
    private ActivePreview  activePreview;

    #endregion

    #region Events

    public event EventHandler<PreviewEventArgs> PreviewStarting;
    public event EventHandler<PreviewEventArgs> PreviewStopping;

    #endregion

    #region Constructors

    public CalneraSeriesPreview()
    {
      startPreviewCommand = new RelayCommand<Render3dSeries>(
        StartPreview,
        CanStartPreview);
      
      // Stop is available only while a preview runs, and the command parameter is ignored.
      stopPreviewCommand = new RelayCommand(
        x => StopPreview(),
        x => IsPreviewEnabled);
    }

    #endregion

    #region Properties

    public bool IsPreviewEnabled
    {
      get
      {
        return 
          activePreview != null && 
          activePreview.IsRunning;
      }
    }

    [NotNull]
    public ICommand StartPreviewCommand
    {
      get { return startPreviewCommand; }
    }

    [NotNull]
    public ICommand StopPreviewCommand
    {
      get { return stopPreviewCommand; }
    }

    #endregion

    #region Methods

    public void StartPreview([CanBeNull] Render3dSeries series)
    {
      if (!CanStartPreview(series) || 
           series == null)
      {
        return;
      }

      StopPreview();
      Log.Info("StartPreview(): " + series);

      // The preview is built stopped. Setting IsRunning starts its timer and sets the series'
      // preview flag.
      activePreview 
        = new ActivePreview(series) 
            { 
              IsRunning = true 
            };
      
      FirePreviewStarting(activePreview.IsInteractiveMode);
    }

    public bool CanStartPreview([CanBeNull] Render3dSeries series)
    {
      return 
        !IsPreviewEnabled &&
        series != null &&
        series.IsPreviewReady;
    }

    public void Dispose()
    {
      Dispose(true);
    }

    public void StopPreview()
    {
      if (!IsPreviewEnabled)
      {
        return;
      }

      Log.Info("StopPreview(): " + activePreview.Series);
      
      // activePreview is cleared before the stopping event fires, so handlers and command
      // requeries already see IsPreviewEnabled as false. The timer stops and frame 0 is restored
      // only after the handlers have run.
      ActivePreview 
        preview                 = activePreview;
        activePreview           = null;

      FirePreviewStopping(preview.IsInteractiveMode);
      
      preview.IsRunning = false;
    }

    private void FirePreviewStarting(bool isInteractiveMode)
    {
      var handler = PreviewStarting;
      if (handler != null)
      {
        handler(
          this,
          PreviewEventArgs.For(isInteractiveMode));

        // This makes WPF re-evaluate CanExecute, so bound start and stop controls reflect the new
        // state.
        CommandManager.InvalidateRequerySuggested();
      }
    }

    private void FirePreviewStopping(bool isInteractiveMode)
    {
      var handler = PreviewStopping;
      if (handler != null)
      {
        handler(
          this,
          PreviewEventArgs.For(isInteractiveMode));

        CommandManager.InvalidateRequerySuggested();
      }
    }

    /// <summary>
    /// Only the disposing path does any work, and it stops any running preview.
    /// </summary>
    private void Dispose(bool disposing)
    {
      if (!disposing)
      {
        return;
      }

      StopPreview();
    }

    #region Nested Type: ActivePreview

    private sealed class ActivePreview
    {
      #region Constants

      private const int   TimerIntervalMilliseconds     = 330;
      private const int   MaxPreviewTimeMilliseconds    = 30 * 1000; // safeguard - 30 seconds
      private const int   MinTimerIntervalMilliseconds  = 30;
      private const int   InteractiveModeMaxIntervalMilliseconds = 200;

      #endregion

      #region Fields

      [NotNull]private readonly Render3dSeries  series;
      [NotNull]private readonly DispatcherTimer    timer;
      [NotNull]private readonly Render3dSeries.SetFrame setFrame;

      private int   numberOfFrames;
      private int   nextFrame;

      #endregion

      #region Constructors

      public ActivePreview(Render3dSeries series)
      {
        this.series   = series;
        numberOfFrames    = Series.NumberOfFrames;
        // A DispatcherTimer ticks on the dispatcher of the thread that creates it. It stays
        // disabled until IsRunning is set to true.
        timer         = new DispatcherTimer
                        {
                                Interval = GetTimerInterval (numberOfFrames)
                        };
        setFrame = Series.GetPreviewInterpolator();
        
        timer.Tick += OnTimerTick;
      }

      #endregion

      #region Properties

      /// <summary>
      /// This is true when the interval is below 200 ms. Under GetTimerInterval's rule that happens
      /// once a series has more than 150 frames, for example 151 frames gives 198 ms.
      /// </summary>
      public bool IsInteractiveMode
      {
        get  
        {return timer.Interval < TimeSpan.FromMilliseconds(InteractiveModeMaxIntervalMilliseconds); }
      }
      
      public bool   IsRunning
      {
        get { return timer.IsEnabled; }
        set 
        { 
          // Skipping repeated values avoids resetting the frame or setting the series flag again.
          if (value == IsRunning)
          {
            return;
          }

          timer.IsEnabled = value; 
          if (!value)
          {
            // Stopping puts the series back on its first frame.
            setFrame(0);
          }

          Series.IsPreviewEnabled   = value;
        }
      }

      public Render3dSeries Series
      {
        get { return series; }
      }

      #endregion

      #region Methods

      public override string ToString()
      {
        // The FPS is the reciprocal of the interval, so 330 ms shows as 3.03 FPS.
        return new StringBuilder()
          .Append("Preview of ")
          .Append(Series)
          .AppendFormat(" at {0:F2} FPS", 1.0/timer.Interval.TotalSeconds)
          .ToString();
      }
      
      /// <summary>
      /// The interval is capped at 30000 / frameCount ms, with a 30 ms floor. For 50 frames the cap
      /// is 600, so 330 stays. For 100 frames the interval becomes 300. For 2000 frames the cap of
      /// 15 is raised to 30 ms, so one pass then takes 60 seconds.
      /// </summary>
      private static TimeSpan GetTimerInterval (int frameCount)
      {
        var interval = TimerIntervalMilliseconds;
        
        var maxInterval = MaxPreviewTimeMilliseconds / frameCount;
        if (interval > maxInterval)
        {
          interval = Math.Max(MinTimerIntervalMilliseconds, maxInterval);
        }

        return TimeSpan.FromMilliseconds(interval);
      }

      private void OnTimerTick(object sender, EventArgs e)
      {
        // When the series' frame count changes mid-preview, the interval is recomputed and
        // nextFrame is wrapped into range. For example, frame 7 of a series shrunk to 5 frames
        // becomes 2.
        if (numberOfFrames != Series.NumberOfFrames)
        {
          numberOfFrames = Series.NumberOfFrames;
          timer.Interval = GetTimerInterval(numberOfFrames);
          nextFrame %= numberOfFrames;
        }
        
        setFrame(nextFrame);

        // After the last frame this wraps back to 0, so playback loops.
        nextFrame = (nextFrame + 1 /*forward*/) % numberOfFrames;
      }

      #endregion
    }

    #endregion

    #endregion
  }
}
