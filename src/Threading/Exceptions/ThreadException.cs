/*
 * Concrete exceptions for thread lifecycle states. Each forwards thread, flag and message
 * unchanged to BaseException, so all format Message the same way and differ only by type. Callers
 * can therefore catch one specific state.
 */
namespace Aldetix.CodeLibrary.Utils.Threading.Exceptions
{
   // Just does the base class, no need for own Message computation 
   public class ThreadException : BaseException {
      public ThreadException(IThread thread, string flag, string message)
         : base(thread, flag, message) { }
   }

   /// <summary>
   /// Thread is already running
   /// </summary>
   public class ThreadAlreadyStartedException : BaseException
   {
      public ThreadAlreadyStartedException(IThread thread, string flag, string message)
         : base(thread, flag, message)
      { }
   }

   public class ThreadAlreadyStoppedException : BaseException
   {
      public ThreadAlreadyStoppedException(IThread thread, string flag, string message)
         : base(thread, flag, message)
      { }
   }

   /// <summary>
   /// This is a separate type from ThreadAlreadyStartedException, and both derive only from
   /// BaseException, so a catch for one does not catch the other.
   /// </summary>
   public class ThreadStillStartingException : BaseException
   {
      public ThreadStillStartingException(IThread thread, string flag, string message)
         : base(thread, flag, message)
      { }
   }

   public class ThreadNotStoppedException : BaseException
   {
      public ThreadNotStoppedException(IThread thread, string flag, string message)
         : base(thread, flag, message)
      { }
   }

   /// <summary>
   /// Carries no timeout value of its own, so any duration has to be written into the message text.
   /// </summary>
   public class ThreadTimeoutException : BaseException
   {
      public ThreadTimeoutException(IThread thread, string flag, string message)
         : base(thread, flag, message)
      { }
   }
}
