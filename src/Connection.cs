using System;

namespace UCRecorder
{
    /// <summary>
    /// What a driver knows of one call at the time of an update. A field that the driver does not
    /// set stays at its empty value: Guid.Empty, the Empty state and direction, or a null string.
    /// </summary>
    public class Connection
    {
        private Guid id;
        private Guid deviceId;
        private ConnectionState state;
        private ConnectionDirection direction;
        private string callerTel;
        private string calledTel;
        private string filename;
        private string muted;

        public Connection()
        {
        }

        public Connection(Guid id)
        {
            this.id = id;
        }

        public Guid Id
        {
            get { return id; }
            set { id = value; }
        }

        public Guid DeviceId
        {
            get { return deviceId; }
            set { deviceId = value; }
        }

        public ConnectionState State
        {
            get { return state; }
            set { state = value; }
        }

        public ConnectionDirection Direction
        {
            get { return direction; }
            set { direction = value; }
        }

        public string CallerTel
        {
            get { return callerTel; }
            set { callerTel = value; }
        }

        public string CalledTel
        {
            get { return calledTel; }
            set { calledTel = value; }
        }

        public string Filename
        {
            get { return filename; }
            set { filename = value; }
        }

        /// <summary>
        /// "1" while the recording is paused or silenced, "0" once it resumes.
        /// </summary>
        public string Muted
        {
            get { return muted; }
            set { muted = value; }
        }
    }
}
