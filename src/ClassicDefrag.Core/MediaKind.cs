/*
 * Declares media and maintenance enumerations whose zero values are Unknown and Unavailable.
 */
namespace ClassicDefrag.Core;
public enum MediaKind{Unknown,Hdd,Ssd,StorageClassMemory,Virtual,Mixed}
public enum MaintenanceKind{Unavailable,Defragment,Retrim}
