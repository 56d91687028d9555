/*
 * Sector sizes in bytes (65536 and 262144) and the three sector layout choices, numbered 0 to 2.
 */
namespace MelmeTro.AlgoS25FL128P
{
   #region Enumerations

   public enum S25XSectorSize
   {
      Sectors64Kb   = 64      * 1024,
      Sectors256Kb  = 64 * 4  * 1024,
   }

   public enum S25XSectorStructureType
   {
      UniformSectors                = 0,
      BottomHybridConfiguration     = 1,
      TopHybridConfiguration        = 2,
   }

   #endregion Enumerations
}
