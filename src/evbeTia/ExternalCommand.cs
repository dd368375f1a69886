/*
 * Wraps an Action as an IExternalCommand that carries a caption, a command name, a tooltip, two
 * icons and enabled and visible flags. Enabled, HelpId, Visible and the privately set icons and
 * tooltip raise PropertyChanged with their own name when assigned, while OptiReg and Active raise
 * nothing. The host reports its state by calling StateChanged, which enables the command only when
 * the SolutionOpen flag is set and Active is true. Execute runs the stored action and does nothing
 * if none was given.
 */
using Cobra.Common.Commands.Classes;
using Cobra.Common.Commands.Extern.Interfaces;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;

namespace evbeTia
{

    internal class ExternalCommand : IExternalCommand
    {

        #region private vars

        private bool _enabled;
        private readonly Action _executeAction;
        private string _helpId;
        private Image _largeIcon;
        private Image _smallIcon;
        private string _tooltip;
        private bool _visible;
        /// <summary>
        /// Both flags start true; Active is what StateChanged copies into Enabled once a solution
        /// is open.
        /// </summary>
        private bool _optireg = true;
        private bool _active = true;
        #endregion



        #region event handlers

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion



        #region constructor

        public ExternalCommand(string commandName, string caption, string toolTip, Image smallIcon, Image largeIcon,
            Action action)
        {
            this.Visible = true;
            // The command starts disabled until StateChanged reports an open solution. No handler
            // can be attached yet, so the PropertyChanged raised by these assignments reaches no
            // one.
            Enabled = false;
            Caption = caption;
            CommandName = commandName;
            this.Tooltip = toolTip;
            SmallIcon = smallIcon;
            LargeIcon = largeIcon;
            // The action may be null; Execute then does nothing.
            this._executeAction = action;
        }

        #endregion

        #region public properties

        public string Caption { get; set; }

        public string CommandName { get; set; }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                OnPropertyChanged("Enabled");
            }
        }


        public string HelpId
        {
            get { return _helpId; }
            set
            {
                _helpId = value;
                OnPropertyChanged("HelpId");
            }
        }

        public Image LargeIcon
        {
            get { return _largeIcon; }
            private set
            {
                _largeIcon = value;
                OnPropertyChanged("LargeIcon");
            }
        }

        public Image SmallIcon
        {
            get { return _smallIcon; }
            private set
            {
                _smallIcon = value;
                OnPropertyChanged("SmallIcon");
            }
        }

        public string Tooltip
        {
            get { return _tooltip; }
            private set
            {
                _tooltip = value;
                OnPropertyChanged("Tooltip");
            }
        }

        public bool Visible
        {
            get { return _visible; }
            set
            {
                _visible = value;
                OnPropertyChanged("Visible");
            }
        }

        /// <summary>
        /// This is a plain property, so assigning it raises no PropertyChanged.
        /// </summary>
        public bool OptiReg
        {
            get { return _optireg; }
            set { _optireg = value; }
        }

        /// <summary>
        /// Changing Active leaves Enabled as it is; the change takes effect at the next
        /// StateChanged call.
        /// </summary>
        public bool Active
        {
            get { return _active; }
            set { _active = value; }
        }

        #endregion


        #region public methods

        /// <summary>
        /// Because Execute is virtual, a subclass can replace the stored action.
        /// </summary>
        public virtual void Execute()
        {
            this._executeAction?.Invoke();
        }

        public void StateChanged(CommandStates states, TaskScheduler context)
        {
            // This is a bit-mask test. States that hold SolutionOpen together with other flags
            // pass, so Enabled becomes Active. Without SolutionOpen, Enabled is forced to false
            // whatever Active is.
            if ((states & CommandStates.SolutionOpen) != CommandStates.SolutionOpen)
            {
                Enabled = false;
                return;
            }
            Enabled = Active;
        }
        #endregion

        #region private methods

        /// <summary>
        /// The null-conditional call skips raising when nothing is subscribed. The method is
        /// protected so that subclasses can raise change notifications for their own properties.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
