/*
 * Plays a list of image files through the imager's processing chains as if they were live frames.
 * The imageThread override walks FileList in order and loads each file into one reused
 * ValvinexImage. It passes the image through the raw processor list and then the general one, and
 * sends each surviving frame through SendOnNewImage. The busy flag is shared between that loop and
 * the FileList setter and keeps the list fixed while a run is in progress. Stretch and gamma live
 * in the base-class fields, so they carry over from one file to the next.
 */
namespace Valvinex.Imager {
    using System;
    using System.Windows.Forms;
    using Valvinex.Imaging;

    public class FileImager : AImager {
        /// <summary>
        /// Set for the whole of imageThread; while it is true, assignments to FileList are dropped
        /// without notice.
        /// </summary>
        private bool busy;
        private string[] fileList;
        private ValvinexImage currentImage;
        private string currentImageName = "";
        private DateTime lastTime = DateTime.Now;

        public FileImager() {
            busy = false;
        }

        public string[] FileList {
            set {
                // A new list is ignored rather than queued during a run, so the foreach in
                // imageThread never sees its array swapped.
                if (!busy) {
                    fileList = value;
                }
            }
            get { return fileList; }
        }

        public override string Version {
            get { return "0.1"; }
        }

        public override ValvinexImage CurrentImage {
            get { return currentImage; }
        }


        public override void ControlDialog(Form parent) {
        }

        public override string[] ImagerList() {
            return null;
        }

        /// <summary>
        /// The name is not used; the imager only moves to Idle and reports success.
        /// </summary>
        public override AImager.ErrorCode InitImager(string ImagerName) {
            imagerStatus = ImagerStatusType.Idle;
            return ErrorCode.NoError;
        }

        public string CurrentImageName {
            get { return currentImageName; }
        }

        protected override void imageThread() {
            busy = true;
            foreach (string fileName in fileList) {
                currentImageName = fileName;
                // currentImage persists across runs, so only the first file ever loaded takes this
                // branch, seeding the stretch from 0 to the image's MaxIntensity with gamma 1.
                // Later files reuse the object and get the imager's current stretch and gamma,
                // including any changes made in the meantime.
                if (currentImage == null) {
                    currentImage = new ValvinexImage(fileName);
                    this.loStretch = 0;
                    this.hiStretch = currentImage.MaxIntensity;
                    this.gamma = 1.0;
                }
                else {
                    currentImage.Open(fileName);
                    currentImage.LoStretch = this.loStretch;
                    currentImage.HiStretch = this.hiStretch;
                    currentImage.Gamma = this.gamma;
                }
                // Processors take the image by ref and may replace it. A null result ends the
                // chain, and the frame is not sent.
                ValvinexImage newImage = currentImage;
                // abort is checked again before each chain, so a stop request skips processing for
                // the current file.
                if (TheRawImageProcessorList != null &&
                    !abort) {
                    // Don't let processing algorithms get changed while we're using them
                    lock (this) {
                        foreach (IImageProcessable proc in TheRawImageProcessorList) {
                            proc.ProcessImage(ref newImage, null);
                            if (newImage == null) {
                                break;
                            }
                        }
                    }
                }
                // The second chain starts from whatever the raw chain left, and it is skipped
                // entirely if that chain returned null.
                if (TheImageProcessorList != null && newImage != null &&
                    // Don't let processing algorithms get changed while we're using them
                    !abort) {
                    lock (this) {
                        foreach (IImageProcessable proc in TheImageProcessorList) {
                            proc.ProcessImage(ref newImage, null);
                            if (newImage == null) {
                                break;
                            }
                        }
                    }
                }
                if (!abort && newImage != null) {
                    ImageEventArgs iea = new ImageEventArgs(newImage);
                    this.SendOnNewImage(this, iea);
                }
                // Stopping happens only between files; the file being handled is loaded before the
                // loop exits, but it is not sent once abort is set.
                if (abort) {
                    break;
                }
            }
            // Clearing abort, live and busy and returning to Idle lets a new run and new FileList
            // assignments be accepted. The closing SendOnNewImage with null event args marks the
            // end of the list for listeners.
            abort = false;
            live = false;
            busy = false;
            imagerStatus = ImagerStatusType.Idle;
            this.SendOnNewImage(this, null);
        }

        public override string Name {
            get { return "Image Files"; }
            set { }
        }
    }
}
