/*
 * Serializable record of one local variable: whether it is pinned, and its runtime type handle.
 */
namespace PRIVIVAN.AlbeRix.DynamicExpressions
{
   using System;


   [Serializable]
   public class LocalVariable
   {
      public bool IsPinned;
      public RuntimeTypeHandle LocalType;

      public LocalVariable(bool isPinned, RuntimeTypeHandle localType)
      {
         this.IsPinned = isPinned;
         this.LocalType = localType;
      }
   }
}
