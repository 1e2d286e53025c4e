using DradeRix.Events;

namespace BravaTia.Interface {
   /// <summary>
   /// The program's logic as the surface controller drives it: started once, fires each control.
   /// </summary>
   public interface iLogic {
      event ControlEventHandler OnSurfaceControl;
      void Start();
   }
}
