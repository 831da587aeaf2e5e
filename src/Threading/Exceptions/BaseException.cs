/*
 * Abstract base for threading exceptions that keeps the thread and a location flag given at
 * construction and folds both into Message. Every exception type in ThreadException.cs derives
 * from it and passes its arguments straight through.
 */
using System;

namespace Aldetix.CodeLibrary.Utils.Threading.Exceptions
{
   public abstract class BaseException : System.ApplicationException
   {
      private IThread _thread;
      private string _flag;
      public BaseException(IThread thread, string flag, string message)
         : base(message)
      {
         _thread = thread;
         _flag = flag;
      }

      public IThread Thread
      {
         get { return _thread; }
      }

      public string Flag
      {
         get { return _flag; }
      }


      /// <summary>
      /// With no thread and the flag "init", the result is "At init: " plus the base message. A
      /// null or empty flag is left out entirely.
      /// </summary>
      public override string Message
      {
         get 
         {
            if ( _thread != null ) 
            {
               if ( !string.IsNullOrEmpty(_flag) ) 
               {
                  return string.Format("{0} at {1}: {2}", _thread.ToString(), _flag, base.Message);
               }
               return string.Format("{0}: {1}", _thread.ToString(), base.Message);
            }
            if ( !string.IsNullOrEmpty(_flag) )
            {
               return string.Format("At {0}: {1}", _flag, base.Message);
            }
            return base.Message;
         }
      }      
   }
}
