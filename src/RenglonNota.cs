namespace ZalraFen;

/// Un renglón del comprobante: nombre, precio por unidad, cantidad vendida y unidad.
internal record RenglonNota(string Nombre, double Precio, double Cantidad, string Unidad);
