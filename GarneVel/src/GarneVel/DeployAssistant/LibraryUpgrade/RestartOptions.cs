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
        LogOff = 0,
        /// <summary>
        /// ShutDown option initiates shut down action
        /// </summary>
        ShutDown = 1,
        /// <summary>
        /// Reboot option initiates reboot action
        /// </summary>
        Reboot = 2,
        /// <summary>
        /// PowerOff option initiates power off action
        /// </summary>
        PowerOff = 8,
        /// <summary>
        /// Suspend option initiates suspend action
        /// </summary>
        Suspend = -1,
        /// <summary>
        /// Hibernate option initiates hibernate action
        /// </summary>
        Hibernate = -2,
    }
}
