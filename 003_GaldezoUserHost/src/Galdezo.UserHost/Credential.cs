using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using Galdezo.Deploy;
using Galdezo.UserHost.Properties;

namespace Galdezo.UserHost
{
    /// <summary>
    /// Represents a class that asks the user for credentials
    /// </summary>
    public class Credential : Form
    {
        #region Defines

        /// <summary>
        /// Represents a class that keeps track of credential objects.
        /// </summary>
        private class CredentialWorker
        {
            /// <summary>
            /// Represents the credential asociated with this instance.
            /// </summary>
            internal readonly Deploy.Credential source;

            /// <summary>
            /// Represents the thread where the credentials are asked.
            /// </summary>
            private readonly Thread Thread;

            /// <summary>
            /// Create a new instance of the CredentialWorker class.
            /// </summary>
            /// <param name="credential">The credential to use.</param>
            internal CredentialWorker(Deploy.Credential credential)
            {
                source = credential;
                Thread = new Thread(GetCredentialThread);
                Thread.SetApartmentState(ApartmentState.STA);
            }

            /// <summary>
            /// Start the credential instance.
            /// </summary>
            internal void StartThread()
            {
                Thread.Start(this);
            }

            /// <summary>
            /// Wait for the credential instance to complete and return the credential.
            /// </summary>
            /// <returns>The completed credential.</returns>
            internal Deploy.Credential WaitForResult()
            {
                Thread.Join();
                return source;
            }
        }

        #endregion

        #region Variables

        #region Private

        /* A collection containing the credential instances. */
        private static readonly Dictionary<Guid, CredentialWorker> CredentialInstances = new Dictionary<Guid, CredentialWorker>();

        /* A credential object. */
        private Deploy.Credential _credential;

        /* A container that contains all components. */
        private IContainer _components;

        /* Labels and textboxed. */
        private Button _buttonCancel;
        private Button _buttonOk;
        private TextBox _passwordBox;
        private Label _passwordLabel;
        private Label _usernameLabel;
        private Label _usernameTextLabel;
        private TextBox _usernameBox;

        #endregion

        #endregion

        #region Constructor

        /// <summary>
        /// Create a new instance of the Credential class.
        /// </summary>
        /// <param name="credential">The credential object to use.</param>
        public Credential(Deploy.Credential credential)
        {
            _credential = credential;
            
            InitializeComponent();
        }

        #endregion

        #region Functions

        #region Static

        /// <summary>
        /// Get's a valid credential by asking the user if required.
        /// </summary>
        /// <param name="credential">The credential object to use.</param>
        /// <returns>A valid credential.</returns>
        internal static Deploy.Credential Acquire(Deploy.Credential credential)
        {
            CredentialWorker instance;

            lock (CredentialInstances)
            {
                // Check if the instance is already available.
                if (!CredentialInstances.TryGetValue(credential.ID, out instance))
                {
                    // Create a new instance.
                    instance = new CredentialWorker(credential);
                    CredentialInstances.Add(credential.ID, instance);

                    // Start the instance.
                    instance.StartThread();
                }
            }

            // Wait for the instance to complete and return the credential.
            return instance.WaitForResult();
        }

        /// <summary>
        /// Execute the credential window on a new thread.
        /// </summary>
        /// <param name="o">The credential instance calling this method.</param>
        private static void GetCredentialThread(object o)
        {
            var worker = o as CredentialWorker;

            // Create a new instance of the credential form.
            var credform = new Credential(worker.source);
            credform.FormClosed += (sender, e) =>
            {
                lock (CredentialInstances)
                {
                    // Remove the credential instance after closing
                    CredentialInstances.Remove(worker.source.ID);
                }
            };

            // Show the credential form.
            credform.ShowDialog(AgentHost.ActiveTray);
            credform.Dispose();
        }

        #endregion

        #endregion
        #region Events

        #region Private

        /// <summary>
        /// Raised when another window loaded this window.
        /// </summary>
        /// <param name="sender">The object that called this method.</param>
        /// <param name="e">The event data.</param>
        private void CredentialLoad(object sender, EventArgs e)
        {
            // set the icon.
            Icon = AgentHost.TrayIconImage;

            // Set the options depending on wether or not to ask for a user name.
            if (_credential.RequireUserName)
            {
                Text = Resources.CREDENTIAL_WINDOW_USER_NAME_TITLE;
                _usernameBox.Text = _credential.CustomUserName;

                _usernameBox.Show();
                _usernameLabel.Hide();
            }
            else
            {
                Text = Resources.CREDENTIAL_WINDOW_PASSWORD_TITLE;
                
                _usernameLabel.Text = _credential.UserName;

                _usernameBox.Hide();
                _usernameLabel.Show();
            }

            // Activate this window.
            Activate();
        }

        /// <summary>
        /// Raised when the OK button is clicked.
        /// </summary>
        /// <param name="sender">The object that called this method.</param>
        /// <param name="e">The event data.</param>
        private void ButtonOkClick(object sender, EventArgs e)
        {
            // Set the credential.
            if (_credential.RequireUserName) _credential.CustomUserName = _usernameBox.Text;
            _credential.Password = _passwordBox.Text;

            // Close this window.
            Close();
        }

        /// <summary>
        /// Raised when the cancel button is clicked.
        /// </summary>
        /// <param name="sender">The object that called this method.</param>
        /// <param name="e">The event data.</param>
        private void ButtonCancelClick(object sender, EventArgs e)
        {
            // Close this window.
            Close();
        }
        
        /// <summary>
        /// Raised when a key is pressed on the password box.
        /// </summary>
        /// <param name="sender">The object that called this method.</param>
        /// <param name="e">The event data.</param>
        private void PasswordKeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                // Press the OK button.
                _buttonOk.PerformClick();
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Clean up any resources being used by this application.
        /// </summary>
        /// <param name="disposing">Dispose.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (_components != null))
            {
                _components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Initialize the visual component.
        /// </summary>
        private void InitializeComponent()
        {
            _buttonOk = new Button();
            _buttonCancel = new Button();
            _passwordBox = new TextBox();
            _passwordLabel = new Label();
            _usernameLabel = new Label();
            _usernameTextLabel = new Label();
            _usernameBox = new TextBox();
            SuspendLayout();

            _buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _buttonOk.Location = new System.Drawing.Point(339, 106);
            _buttonOk.Name = "_buttonOk";
            _buttonOk.Size = new System.Drawing.Size(75, 23);
            _buttonOk.TabIndex = 2;
            _buttonOk.Text = "&OK";
            _buttonOk.UseVisualStyleBackColor = true;
            _buttonOk.Click += ButtonOkClick;

            _buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _buttonCancel.Location = new System.Drawing.Point(258, 106);
            _buttonCancel.Name = "_buttonCancel";
            _buttonCancel.Size = new System.Drawing.Size(75, 23);
            _buttonCancel.TabIndex = 3;
            _buttonCancel.Text = "&Cancel";
            _buttonCancel.UseVisualStyleBackColor = true;
            _buttonCancel.Click += ButtonCancelClick;

            _passwordBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _passwordBox.Location = new System.Drawing.Point(142, 58);
            _passwordBox.Name = "_passwordBox";
            _passwordBox.PasswordChar = '*';
            _passwordBox.Size = new System.Drawing.Size(272, 20);
            _passwordBox.TabIndex = 1;
            _passwordBox.KeyUp += PasswordKeyUp;

            _passwordLabel.AutoSize = true;
            _passwordLabel.Location = new System.Drawing.Point(13, 58);
            _passwordLabel.Name = "_passwordLabel";
            _passwordLabel.Size = new System.Drawing.Size(53, 13);
            _passwordLabel.TabIndex = 4;
            _passwordLabel.Text = Resources.CREDENTIAL_WINDOW_LABEL_PASSWORD;

            _usernameTextLabel.AutoSize = true;
            _usernameTextLabel.Location = new System.Drawing.Point(13, 25);
            _usernameTextLabel.Name = "_usernameTextLabel";
            _usernameTextLabel.Size = new System.Drawing.Size(55, 13);
            _usernameTextLabel.TabIndex = 5;
            _usernameTextLabel.Text = Resources.CREDENTIAL_WINDOW_LABEL_USERNAME;
            
            _usernameLabel.AutoSize = true;
            _usernameLabel.Location = new System.Drawing.Point(139, 25);
            _usernameLabel.Name = "_usernameLabel";
            _usernameLabel.Size = new System.Drawing.Size(0, 13);
            _usernameLabel.TabIndex = 6;

            _usernameBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _usernameBox.Location = new System.Drawing.Point(142, 25);
            _usernameBox.Name = "_usernameBox";
            _usernameBox.Size = new System.Drawing.Size(272, 20);
            _usernameBox.TabIndex = 1;
            _usernameBox.Visible = false;

            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(426, 141);
            Controls.Add(_usernameBox);
            Controls.Add(_usernameLabel);
            Controls.Add(_usernameTextLabel);
            Controls.Add(_passwordLabel);
            Controls.Add(_passwordBox);
            Controls.Add(_buttonCancel);
            Controls.Add(_buttonOk);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "Credential";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Credentials";
            TopMost = true;
            Load += CredentialLoad;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
