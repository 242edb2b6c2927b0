/*
 * Plays animated frames, either from one multi-frame GDI+ image or from an array of images with
 * per-frame delays. Each animator runs its own background loop that sleeps for the current frame's
 * delay. Then, on the form's UI thread, the loop advances the frame, selects it in the image,
 * calls the inform callback and queues itself in a shared list. One static loop, started by the
 * first running animator, empties that list about every 15 ms and asks the form to refresh its
 * picture box once per batch. A single shared lock guards the list, the frame counters and the
 * task handles; the form is static, so the last animator constructed sets it for all of them.
 */
namespace MaViewer
{
    internal class ImageAnimator
    {
        private const int FrameDelay = 0x5100, LoopCount = 0x5101;

        public System.Drawing.Image image = null;
        public System.Drawing.Image[] images = null;
        private System.Drawing.Imaging.FrameDimension dimension;

        public int maxFrameCount;
        private int[] frameDelays;
        private System.Drawing.Imaging.PropertyItem piDelay;
        private System.Drawing.Imaging.PropertyItem piLoopCount;
        private int maxLoopCount = 0;
        private int loopCount = 0;
        private int frameCount = 0;

        private System.Threading.Tasks.Task animationTask = null;
        private bool animationFlag = false;

        private System.Action<ImageAnimator> informAction = null;
        private static MainForm form = null;

        private static bool mainFlag = false;

        private static System.Threading.Tasks.Task mainTask = null;
        /// <summary>
        /// Animators that have advanced a frame since the last refresh; an animator already listed
        /// does not inform again and shortens its next wait.
        /// </summary>
        private static System.Collections.Generic.List<ImageAnimator> refreshRequired = new System.Collections.Generic.List<ImageAnimator>();
        private static object refreshLock = new object();

        /// <summary>
        /// Called with 1 from the static constructor to request a 1 ms system timer period, so the
        /// short Thread.Sleep calls in Delay come closer to their requested length.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Winmm.dll")]
        public static extern uint timeBeginPeriod(uint uPeriod);


        // コンストラクタ
        static ImageAnimator() { timeBeginPeriod(1); }

        public ImageAnimator(System.Drawing.Image image, System.Action<ImageAnimator> informAction, MainForm f)
        {
            // Only images GDI+ can animate pass, so everything below works on a multi-frame image.
            if (!System.Drawing.ImageAnimator.CanAnimate(image))
            {
                throw new System.Exception("not animation GIF");
            }
            this.image = image;
            this.informAction = informAction;
            form = f;

            // アニメーションの情報取得。
            this.dimension = new System.Drawing.Imaging.FrameDimension(image.FrameDimensionsList[0]);
            this.maxFrameCount = image.GetFrameCount(dimension);
            this.frameDelays = new int[this.maxFrameCount];
            this.piDelay = image.GetPropertyItem(FrameDelay);
            // A GIF without a loop-count extension has no such tag and loops for ever, as with 0.
            this.piLoopCount = System.Array.IndexOf(image.PropertyIdList, LoopCount) >= 0 ? image.GetPropertyItem(LoopCount) : null;
            // libgdiplus holds only the active frame's delay, so a list shorter than one per frame
            // is read again after selecting each frame.
            bool perFrame = this.piDelay.Value.Length < this.maxFrameCount * 4;
            for (int i = 0; i < this.maxFrameCount; i++)
            {
                if (perFrame)
                {
                    image.SelectActiveFrame(this.dimension, i);
                    this.piDelay = image.GetPropertyItem(FrameDelay);
                }
                // Delays stay in hundredths of a second here; AnimationTask multiplies them by 10
                // to get milliseconds.
                this.frameDelays[i] = System.BitConverter.ToInt32(this.piDelay.Value, perFrame ? 0 : (i * 4));
            }
            // The loop count is read as a 16-bit value from the tag's first two bytes; 0 means
            // loop for ever.
            this.maxLoopCount = this.piLoopCount == null ? 0 : System.BitConverter.ToInt16(this.piLoopCount.Value, 0);

            // Reading the delays frame by frame may have left the last frame selected, so frame 0
            // is made active again to match frameCount.
            image.SelectActiveFrame(this.dimension, 0);


        }
        /// <summary>
        /// Array delays arrive in milliseconds and are cut to hundredths by integer division, so
        /// both constructors use the same unit: 100 becomes 10, and 95 becomes 9. With no delays,
        /// every frame gets 10, that is 100 ms. The delay array must be at least as long as images.
        /// No loop count is set, so the animation loops for ever.
        /// </summary>
        public ImageAnimator(System.Drawing.Image[] images, int[] delay, System.Action<ImageAnimator> informAction, MainForm f)
        {
            this.images = images;
            this.informAction = informAction;
            form = f;
            this.maxFrameCount = images.Length;
            if (delay != null)
            {
                this.frameDelays = new int[this.maxFrameCount];
                for (int i = 0; i < this.frameDelays.Length; i++) this.frameDelays[i] = delay[i] / 10;
            }
            else
            {
                this.frameDelays = new int[this.maxFrameCount];
                for (int i = 0; i < this.frameDelays.Length; i++) this.frameDelays[i] = 10;
            }
        }

        public void StartAnimation()
        {

            // A running loop is left alone, so calling this twice does not start a second loop; one
            // that is only stopping is replaced, and ends without clearing its successor. The lock
            // lets the new loop read its own task.
            lock (refreshLock)
            {
                if (this.animationTask == null || !this.animationFlag || this.animationTask.IsFaulted || this.animationTask.IsCanceled)
                {
                    this.animationTask = System.Threading.Tasks.Task.Run(() => { this.AnimationTask(); });
                }
            }
        }

        public void StopAnimation()
        {
            // Only clears the flag; the loop sees it after its current wait and exits without
            // advancing another frame.
            this.animationFlag = false;
        }

        public void Dispose()
        {
            this.StopAnimation();
            this.animationTask?.Dispose();
            this.animationTask = null;
            // With image cleared, a step that is still finishing no longer selects frames in it.
            this.image = null;
        }

        /// <summary>
        /// Each run captures animationTask under the lock as its identity. The loop and the final
        /// cleanup compare against it, so a replaced run stops and leaves its successor's state
        /// alone.
        /// </summary>
        private async void AnimationTask()
        {
            System.Threading.Tasks.Task task = null;
            try
            {
                lock (refreshLock)
                {
                    task = this.animationTask;
                    if (mainTask == null)
                    {
                        // Starts the shared refresh loop on first use, or again after it has ended
                        // and cleared mainTask.
                        mainTask = System.Threading.Tasks.Task.Run(() => { MainTask(); });
                    }
                    if (this.animationFlag)
                    {
                        // Another run already holds the flag, so this one leaves at once and skips
                        // the cleanup at the end.
                        return;
                    }
                    this.animationFlag = true;
                }
                bool sleepskip = false;
                while (this.animationFlag)
                {
                    // Example: a stored delay of 7 gives 70 ms. The wait below is then 65 ms,
                    // leaving about 5 ms for the UI step, and it is never under 5 ms.
                    int delay = this.frameDelays[this.frameCount] * 10;
                    if (delay == 0) delay = 50; // Due to GIF standards, we must add a sleep time if the value is 0, to enable the suitable animation.

                    // sleepskip is set when this animator was still queued for refresh at its last
                    // step; the next advance then comes after only 5 ms.
                    if (sleepskip)
                    {
                        await Delay(5);
                        sleepskip = false;
                    }
                    else
                    {
                        await Delay(System.Math.Max(delay - 5, 5));
                    }

                    // Checked after the wait, so a stop or a replacement during the sleep does not
                    // advance a frame.
                    if (!this.animationFlag || this.animationTask != task) break;
                    // Invoke runs the step on the UI thread and blocks until it is done, so the
                    // image's active frame changes on the same thread as the form's other work.
                    form.Invoke((System.Action)(() =>
                    {
                        lock (refreshLock)
                        {
                            // Example: with 4 frames, frame 3 wraps to 0 and loopCount goes up by
                            // one.
                            this.frameCount = (this.frameCount + 1) % this.maxFrameCount;

                            //　もし出力フレーム数が最大ならば…
                            if (this.frameCount == 0)
                            {
                                //　LoopCountを増やす.
                                this.loopCount++;
                            }

                            if (this.image != null)
                                this.image.SelectActiveFrame(this.dimension, this.frameCount);

                            if (!refreshRequired.Contains(this))
                            {
                                if (this.animationFlag)
                                {
                                    this.informAction.Invoke(this);
                                    refreshRequired.Add(this);
                                }
                            }
                            else
                            {
                                sleepskip = true;
                            }
                            // With a finite loop count the animation stops on the first frame once that
                            // many loops have played.
                            if (this.frameCount == 0 && this.maxLoopCount > 0 && this.loopCount >= this.maxLoopCount) this.animationFlag = false;
                        }
                    }));

                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("Animation Task Error: " + ex.StackTrace);
            }
            // Only the run that still owns animationTask clears it and the flag.
            lock (refreshLock)
            {
                if (this.animationTask != task) return;
                this.animationTask = null;
                this.animationFlag = false;
            }

        }


        public System.Drawing.Image GetCurrentImage()
        {
            return this.GetImage(this.frameCount);
        }
        public System.Drawing.Image GetImage(int index)
        {
            // For a multi-frame GDI+ image the same Image is returned for any index; what it shows
            // is whichever frame was last selected. The index is used only for the array form.
            if (this.image == null) return this.images[index];
            else return this.image;
        }
        public int GetCurrentFrame()
        {
            return this.frameCount;
        }

        public void SetCurrentFrame(int index)
        {
            lock (refreshLock)
            {
                // Example: with 5 frames, 7 becomes 2; a negative index such as -3 gives -3 % 5 =
                // -3, which is raised to 0.
                this.frameCount = System.Math.Max(0, (index % this.maxFrameCount));

                if (this.image != null)
                    this.image.SelectActiveFrame(this.dimension, this.frameCount);
                System.Console.WriteLine("Set Frame: " + this.frameCount.ToString());
            }
        }

        public bool isRunning()
        {
            return this.animationFlag;
        }

        /// <summary>
        /// Runs while mainFlag is set. When any animator is queued, it clears the list and calls
        /// the form's refresh once, so several animators share one repaint.
        /// </summary>
        private static async void MainTask()
        {
            try
            {
                System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
                stopwatch.Start();
                mainFlag = true;
                while (mainFlag)
                {

                    if (refreshRequired.Count > 0)
                    {
                        lock (refreshLock)
                        {
                            refreshRequired.Clear();
                        }
                        form.pictureBox_refresh();

                    }
                    // Waits in 1 ms steps until 15 ms have passed since the last restart, which
                    // caps refreshes at about 66 per second.
                    while (stopwatch.ElapsedMilliseconds < 15)
                    {
                        await Delay(1);
                    }

                    stopwatch.Restart();
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("Animation Task Error: " + ex.StackTrace);
            }
            // Clearing mainTask lets the next AnimationTask start a fresh refresh loop.
            mainTask = null;
        }

        private static async System.Threading.Tasks.Task Delay(int delay)
        {
            // The blocking Sleep runs on a pool thread so neither caller holds a thread while
            // waiting.
            await System.Threading.Tasks.Task.Run(() => { System.Threading.Thread.Sleep(delay); });
        }
    }
}
