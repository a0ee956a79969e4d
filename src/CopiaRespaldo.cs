namespace ZalraFen;

/// <summary>Una copia de respaldo guardada.</summary>
record CopiaRespaldo(string Nombre, string Ruta, DateTime Fecha, long Tamano, (int productos, int ventas)? Resumen);
