namespace GarneVel.DeployAssistant.LibraryUpgrade
{
    /// <summary>
    /// This is an enum that lists the various probable reboot/shutdown options to initiate with the help of 
    /// Reboot/ShutDown API's.
    /// </summary>
    public enum RestartOptions
    {
        /// <summary>
        /// LogOff option initiates log off action
        /// </summary>
        LogOff = (int)0,
        /// <summary>
        /// ShutDown option initiates shut down action
        /// </summary>
        ShutDown = (int)1,
        /// <summary>
        /// Reboot option initiates reboot action
        /// </summary>
        Reboot = (int)2,
        /// <summary>
        /// PowerOff option initiates power off action
        /// </summary>
        PowerOff = (int)8,
        /// <summary>
        /// Suspend option initiates suspend action
        /// </summary>
        Suspend = (int)-1,
        /// <summary>
        /// Hibernate option initiates hibernate action
        /// </summary>
        Hibernate = (int)-2,
    }
}
