/*
 * Declares the root logger, which hands out context loggers either without a description, with a
 * given context description, or as a shared default.
 */
namespace BraraTo.VNServer.Utilities.Logging
{
    public interface ILogger
    {
        #region Properties
        IContextLogger DefaultContextLogger { get; }
        #endregion
        
        IContextLogger GetLogger();
        IContextLogger GetLogger(string contextDescription);
    }
}
