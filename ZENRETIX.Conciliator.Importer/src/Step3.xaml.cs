/*
 * Runs the last step of an import wizard. Next reads the file name from Step2's text box, shows a
 * hosted loading circle and starts an ImportHelper on a new thread. ImportFinished sends the
 * result text and the "Close!" caption back through the WPF Dispatcher, so it can be called from
 * that thread. HasError is cleared before each run and read when the run finishes, so whatever
 * sets it during the import decides which message appears. Every handler catches its exceptions
 * and logs them through Logging.WriteError instead of rethrowing.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using System.Windows.Forms.Integration;
using ZENRETIX.Conciliator.Controls;

using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.Importer
{
    /// <summary>
    /// Interaction logic for Step3.xaml
    /// </summary>
    public partial class Step3 : Window, IImportStep
    {
        /// <summary>
        /// Backing field for Step2. It must be set before Next or Back is used, because both read
        /// it.
        /// </summary>
        private Step2 mStep2;
        /// <summary>
        /// Null until Window_Loaded runs. btnNext_Click and the finish methods all assume it
        /// exists.
        /// </summary>
        private LoadingCircle mCircle;

        public Step2 Step2
        {
            get { return mStep2; }
            set { mStep2 = value; }
        }

        /// <summary>
        /// Backing field for HasError. btnNext_Click sets it to false before each import thread
        /// starts.
        /// </summary>
        private bool mHasError;

        public bool HasError
        {
            get { return mHasError; }
            set { mHasError = value; }
        }

       
       
        /// <summary>
        /// If InitializeComponent throws, the error is only logged and the window is still built,
        /// so named elements may be missing.
        /// </summary>
        public Step3()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                // The template gets the module name, the declaring type, the method and the
                // exception message. Inside the constructor the method part comes out as ".ctor".
                string errMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                errMessage = string.Format(errMessage,
                    System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().Name,
                    ex.Message);
                Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name,
                    errMessage);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Hooked up in code when the window loads, so clicking the header image only works
                // after Loaded.
                this.imgHeader.MouseUp += new MouseButtonEventHandler(imgHeader_MouseUp);

                mCircle = new LoadingCircle();
                // The circle uses System.Drawing colors and Visible/Active flags, so it sits in
                // circleHost as a Windows Forms child.
                circleHost.Child = mCircle;

            }
            catch (Exception ex)
            {
                string errMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                errMessage = string.Format(errMessage, Assembly.GetExecutingAssembly().ManifestModule.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMessage);
            }
        }

        private void imgHeader_MouseUp(object sender, MouseEventArgs e)
        {
            try
            {
                // ShowDialog blocks until the About dialog closes, so the wait cursor stays for
                // the whole time the dialog is open.
                this.Cursor = Cursors.Wait;

                ZENRETIX.Conciliator.Configurator.frmAbout myAbout = new Configurator.frmAbout();
                myAbout.ShowDialog();

                this.Cursor = Cursors.Arrow;
            }
            catch (Exception ex)
            {
                this.Cursor = Cursors.Arrow;
                string errMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                errMessage = string.Format(errMessage, Assembly.GetExecutingAssembly().ManifestModule.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMessage);
            }
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Cursor = Cursors.Wait;
                // Hiding both buttons stops a second import or a step back while the thread runs.
                // Nothing in this window shows them again.
                btnBack.Visibility = Visibility.Hidden;
                btnNext.Visibility = Visibility.Hidden;

                // The spokes are 10 thick between radii 40 and 50, with 15 spokes in blue.
                mCircle.OuterCircleRadius = 50;
                mCircle.InnerCircleRadius = 40;
                mCircle.NumberSpoke = 15;
                mCircle.SpokeThickness = 10;
                mCircle.Color = System.Drawing.Color.Blue;

                // The circle is made visible and then activated to start its animation;
                // ImportFinished and UpdateInfo reverse both flags.
                mCircle.Visible = true;
                mCircle.Active = true;



                ImportHelper myImport = new ImportHelper();
                myImport.Step3 = this;
                // The path is read here on the UI thread, before the worker starts, so the thread
                // never touches Step2's text box.
                myImport.ImportFile = Step2.txtFilename.Text;
                txtInfo.Text = "Importing...";
                // Cleared before the thread starts so a flag left over from an earlier run cannot
                // change the final message.
                HasError = false;
                // A new Thread is a foreground thread by default. The handler returns at once, so
                // the cursor goes back to Arrow before the import ends.
                System.Threading.Thread myThread = new System.Threading.Thread(myImport.StartImport);
                myThread.Start();

                this.Cursor = Cursors.Arrow;
            }
            catch (Exception ex)
            {
                this.Cursor = Cursors.Arrow;
                string errMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                errMessage = string.Format(errMessage, Assembly.GetExecutingAssembly().ManifestModule.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMessage);
            }
        }

        /// <summary>
        /// Public so the import side can report completion. It hides the circle, then posts the
        /// status text and the new Cancel caption to the UI thread.
        /// </summary>
        public void ImportFinished()
        {
            try
            {
                

                try
                {
                    // Any exception from touching the circle here is thrown away by the empty
                    // catch, so the two Dispatcher calls below still run. UpdateInfo hides the
                    // circle again on the UI thread.
                    mCircle.Visible = false;
                    mCircle.Active = false;

                }
                catch { }

                try
                {
                    // One slot, matching the single string parameter of UpdateInfoDelegate.
                    object[] invokeArgs = new object[1];
                    // HasError picks between the success text and the error text. Both go through
                    // the same UpdateInfo call.
                    if (HasError == false)
                    {
                        invokeArgs[0] = "Import finished succesfully!";
                        // Dispatcher.Invoke with a one-second timeout waits for the UI thread to
                        // start UpdateInfo. If the UI thread is busy longer than that, the update
                        // is dropped.
                        this.txtInfo.Dispatcher.Invoke(
                            new UpdateInfoDelegate(UpdateInfo),
                            new TimeSpan(0, 0, 1), invokeArgs);
                       
                       
                    }
                    else
                    {
                        invokeArgs[0] = "An error has occured while the import process!";
                        this.txtInfo.Dispatcher.Invoke(
                          new UpdateInfoDelegate(UpdateInfo),
                          new TimeSpan(0, 0, 1), invokeArgs);
                    }
                }
                catch (Exception ex)
                {
                    string errMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                    errMessage = string.Format(errMessage, Assembly.GetExecutingAssembly().ManifestModule.Name,
                        System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                        System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                    Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMessage);
                }

               // Kept in its own try block, so the Cancel caption is still updated even if the
               // status update above failed.
               try{
                    object[] invokeArgs = new object[1];
                    // After the import the Cancel button becomes "Close!", though its click still
                    // shuts the application down.
                    invokeArgs[0] = "Close!";
                    this.btnCancel.Dispatcher.Invoke(
                          new UpdateCancelDelegate(UpdateCancel),
                          new TimeSpan(0, 0, 1), invokeArgs);
                }
                catch (Exception ex)
                {
                    string errMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                    errMessage = string.Format(errMessage, Assembly.GetExecutingAssembly().ManifestModule.Name,
                        System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                        System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                    Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMessage);
                }
            }

            catch (Exception ex)
            {
                string errMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                errMessage = string.Format(errMessage, Assembly.GetExecutingAssembly().ManifestModule.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMessage);
            }

            
           
        }

        /// <summary>
        /// Signature that Dispatcher.Invoke needs to call UpdateInfo with one string argument.
        /// </summary>
        private delegate void UpdateInfoDelegate(string text);

        /// <summary>
        /// Runs on the UI thread through the Dispatcher. A null text is ignored, and then the
        /// circle is also left as it was.
        /// </summary>
        private void UpdateInfo(string text)
        {
            try
            {

                if (text != null)
                {
                    txtInfo.Text = text;
                    mCircle.Visible = false;
                    mCircle.Active = false;
                }
                
            }
            catch (Exception ex)
            {
                string errMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                errMessage = string.Format(errMessage, Assembly.GetExecutingAssembly().ManifestModule.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMessage);
            }
        }

        /// <summary>
        /// Signature that Dispatcher.Invoke needs to call UpdateCancel with one string argument.
        /// </summary>
        private delegate void UpdateCancelDelegate(string text);

        /// <summary>
        /// Sets the Cancel button's caption on the UI thread. A null text leaves the caption
        /// unchanged.
        /// </summary>
        private void UpdateCancel(string text)
        {
            try
            {

                if (text != null)
                {
                    btnCancel.Content = text;
                }

            }
            catch (Exception ex)
            {
                string errMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                errMessage = string.Format(errMessage, Assembly.GetExecutingAssembly().ManifestModule.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMessage);
            }
        }

        /// <summary>
        /// Ends the whole application, not just this window, whether the button reads Cancel or
        /// Close!.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                string errMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                errMessage = string.Format(errMessage, Assembly.GetExecutingAssembly().ManifestModule.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMessage);
            }
        }

        /// <summary>
        /// Goes back to Step2 by hiding this window rather than closing it, so both windows keep
        /// their state.
        /// </summary>
        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Cursor = Cursors.Wait;

                this.Visibility = Visibility.Hidden;
                this.Step2.Visibility = Visibility.Visible;

                this.Cursor = Cursors.Arrow;
            }
            catch (Exception ex)
            {
                this.Cursor = Cursors.Arrow;
                string errMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                errMessage = string.Format(errMessage, Assembly.GetExecutingAssembly().ManifestModule.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMessage);
            }
        }
    }
}
