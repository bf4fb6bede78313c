CREATE TABLE Cotizacion (
   CotizacionMoneda varchar(3),
   CotizacionFecha date,
   CotizacionTipoCambio decimal(8,3),
   CotizacionFechaReal date,
   CotizacionVerificada bit,
   PRIMARY KEY (CotizacionMoneda, CotizacionFecha)
);
