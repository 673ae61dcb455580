-- Esquema de la base de datos (SQLite): una tabla por entidad, y los catálogos que el código lee.

CREATE TABLE ActividadEconomica (
    IdActividadEconomica INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Codigo TEXT,
    Nombre TEXT
);

CREATE TABLE CabeceraCamposInformacionAdicional (
    IdCabeceraCamposInformacionAdicional INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    ContenidoInformacionAdicional_1 TEXT,
    ContenidoInformacionAdicional_10 TEXT,
    ContenidoInformacionAdicional_2 TEXT,
    ContenidoInformacionAdicional_3 TEXT,
    ContenidoInformacionAdicional_4 TEXT,
    ContenidoInformacionAdicional_5 TEXT,
    ContenidoInformacionAdicional_6 TEXT,
    ContenidoInformacionAdicional_7 TEXT,
    ContenidoInformacionAdicional_8 TEXT,
    ContenidoInformacionAdicional_9 TEXT,
    FechaCreacion DATETIME,
    IdCabecera INTEGER,
    IdCamposInformacionAdicional INTEGER,
    IdTipoDocumento INTEGER,
    UsuarioCreacion TEXT
);

CREATE TABLE CamposInformacionAdicional (
    IdCamposInformacionAdicional INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    FechaEliminacion DATETIME,
    FechaModificacion DATETIME,
    IdEmpresa INTEGER,
    IdTipoDocumento INTEGER,
    NombreInformacionAdicional_1 TEXT,
    NombreInformacionAdicional_10 TEXT,
    NombreInformacionAdicional_2 TEXT,
    NombreInformacionAdicional_3 TEXT,
    NombreInformacionAdicional_4 TEXT,
    NombreInformacionAdicional_5 TEXT,
    NombreInformacionAdicional_6 TEXT,
    NombreInformacionAdicional_7 TEXT,
    NombreInformacionAdicional_8 TEXT,
    NombreInformacionAdicional_9 TEXT,
    UsuarioEliminacion TEXT,
    UsuarioModificacion TEXT
);

CREATE TABLE CodigoRetencion (
    IdCodigoRetencion INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    DescripcionRetencion TEXT,
    FechaCreacion DATETIME,
    IdTipoRetencion INTEGER,
    Codigo TEXT
);

CREATE TABLE DocumentoCabecera (
    IdDocumentoCabecera INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    ClaveAccesoXML TEXT,
    CodVendedor TEXT,
    ComprobantevDescuentoTotal DECIMAL,
    ComprobantevIvatotal DECIMAL,
    ComprobantevIvatotalIva5 DECIMAL,
    ComprobantevIvatotalIva8 DECIMAL,
    ComprobantevSubSinImpuesto DECIMAL,
    ComprobantevSubtotal DECIMAL,
    ComprobantevSubtotal0 DECIMAL,
    ComprobantevSubtotal12 DECIMAL,
    ComprobantevSubtotal5 DECIMAL,
    ComprobantevSubtotalIva8 DECIMAL,
    ComprobantevSubtotalNoIva DECIMAL,
    ComprobantevTotal DECIMAL,
    Descripcion TEXT,
    DiasCredito INTEGER,
    DireccionMatriz TEXT,
    DireccionSucursal TEXT,
    DocAnulado INTEGER,
    DocAutorizado INTEGER,
    DocCobrado INTEGER,
    DocEnviar INTEGER,
    DocFirmado INTEGER,
    DocRecibido INTEGER,
    DocRide INTEGER,
    DocXmlGenerado INTEGER,
    EsOrdenFacturacionCargada INTEGER,
    FechaAnulacion DATETIME,
    FechaCobrado DATETIME,
    FechaCreacion DATETIME,
    FechaEmision DATETIME,
    FechaModificacion DATETIME,
    FechaVencimiento DATETIME,
    IdEmpresa INTEGER,
    IdEmpresaReceptora INTEGER,
    IdEstablecimiento INTEGER,
    IdFormaPago INTEGER,
    IdPersona INTEGER,
    IdPuntoVenta INTEGER,
    IdRegimen INTEGER,
    IdTipoDocumento INTEGER,
    Info1Direccion TEXT,
    Info2Email TEXT,
    MensajeErrorCorreoEnviado TEXT,
    MensajeErrorDocAutorizado TEXT,
    MensajeErrorDocRecibido TEXT,
    MensajeErrorDocRide TEXT,
    MensajeErrorDocXmlGenerado TEXT,
    MensajeErrorocFirmado TEXT,
    NumDocumento TEXT,
    PorcentajeDescuento DECIMAL,
    Secuencial TEXT,
    UsuarioCreacion TEXT,
    UsuarioModificacion TEXT,
    pathDocAutorizado TEXT,
    ComprobantevSubtotalExcento DECIMAL,
    FechaAutorizacion DATETIME,
    pathDocFirmado TEXT,
    pathDocXmlGenerado TEXT,
    pathDocRide TEXT
);

CREATE TABLE DocumentoCabeceraLiquidacion (
    IdDocumentoCabeceraLiquidacion INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    ClaveAccesoXML TEXT,
    CodVendedor TEXT,
    ComprobantevDescuentoTotal DECIMAL,
    ComprobantevIvatotal DECIMAL,
    ComprobantevSubSinImpuesto DECIMAL,
    ComprobantevSubtotal DECIMAL,
    ComprobantevSubtotal0 DECIMAL,
    ComprobantevSubtotal12 DECIMAL,
    ComprobantevSubtotalNoIva DECIMAL,
    ComprobantevTotal DECIMAL,
    Descripcion TEXT,
    DiasCredito INTEGER,
    DireccionMatriz TEXT,
    DireccionSucursal TEXT,
    DocAnulado INTEGER,
    DocAutorizado INTEGER,
    DocCobrado INTEGER,
    DocEnviar INTEGER,
    DocFirmado INTEGER,
    DocRecibido INTEGER,
    DocRide INTEGER,
    DocXmlGenerado INTEGER,
    FechaAnulacion DATETIME,
    FechaCobrado DATETIME,
    FechaCreacion DATETIME,
    FechaEmision DATETIME,
    FechaModificacion DATETIME,
    FechaVencimiento DATETIME,
    IdEmpresa INTEGER,
    IdEstablecimiento INTEGER,
    IdFormaPago INTEGER,
    IdPersona INTEGER,
    IdPuntoVenta INTEGER,
    IdTipoDocumento INTEGER,
    Info1Direccion TEXT,
    Info2Email TEXT,
    MensajeErrorCorreoEnviado TEXT,
    MensajeErrorDocAutorizado TEXT,
    MensajeErrorDocRecibido TEXT,
    MensajeErrorDocRide TEXT,
    MensajeErrorDocXmlGenerado TEXT,
    MensajeErrorocFirmado TEXT,
    NumDocumento INTEGER,
    PorcentajeDescuento DECIMAL,
    Secuencial TEXT,
    UsuarioCreacion TEXT,
    UsuarioModificacion TEXT
);

CREATE TABLE DocumentoCabeceraRetencion (
    IdDocumentoCabeceraRetencion INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    ClaveAccesoXML TEXT,
    CodVendedor TEXT,
    Descripcion TEXT,
    DiasCredito INTEGER,
    DireccionMatriz TEXT,
    DireccionSucursal TEXT,
    DocAnulado INTEGER,
    DocAutorizado INTEGER,
    DocEnviar INTEGER,
    DocFirmado INTEGER,
    DocRecibido INTEGER,
    DocRide INTEGER,
    DocXmlGenerado INTEGER,
    FechaCreacion DATETIME,
    FechaEmision DATETIME,
    FechaEmisionDocumentoObjetoRetencio DATETIME,
    FechaModificacion DATETIME,
    FechaVencimiento DATETIME,
    IdEmpresa INTEGER,
    IdEstablecimiento INTEGER,
    IdPersona INTEGER,
    IdPuntoVenta INTEGER,
    IdTipoDocumento INTEGER,
    IdTipoDocumentoModificado INTEGER,
    IdTipoDocumentoObjetoRetencion INTEGER,
    IdTiposEmision INTEGER,
    Info1Direccion TEXT,
    Info2Email TEXT,
    MensajeErrorCorreoEnviado TEXT,
    MensajeErrorDocAutorizado TEXT,
    MensajeErrorDocRecibido TEXT,
    MensajeErrorDocRide TEXT,
    MensajeErrorDocXmlGenerado TEXT,
    MensajeErrorocFirmado TEXT,
    NumAutorizacionDocumentoObjetoRetencion TEXT,
    NumDocumento TEXT,
    NumSecuencialDocObjetoRetencion TEXT,
    PeriodoFiscal TEXT,
    Secuencial TEXT,
    TotalValorRetenido DECIMAL,
    UsuarioCreacion TEXT,
    UsuarioModificacion TEXT,
    FechaAnulacion DATETIME,
    DocCobrado INTEGER
);

CREATE TABLE DocumentoDetalle (
    IdDocumentoDetalle INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Cantidad DECIMAL,
    Descuento DECIMAL,
    DetalleDocumento TEXT,
    FechaCreacion DATETIME,
    FechaEliminacion DATETIME,
    FechaModificacion DATETIME,
    IdDocumentoCabecera INTEGER,
    IdProducto INTEGER,
    IdUnidadMedida INTEGER,
    Precio DECIMAL,
    SubTotal DECIMAL,
    Total DECIMAL,
    UsuarioCreacion TEXT,
    UsuarioEliminacion TEXT,
    UsuarioModificacion TEXT,
    ValorDescuento DECIMAL,
    CantidadModificado DECIMAL
);

CREATE TABLE DocumentoDetalleLiquidacion (
    IdDocumentoDetalleLiquidacion INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Cantidad DECIMAL,
    Descuento DECIMAL,
    DetalleDocumento TEXT,
    FechaCreacion DATETIME,
    FechaModificacion DATETIME,
    IdDocumentoCabeceraLiquidacion INTEGER,
    IdProducto INTEGER,
    IdUnidadMedida INTEGER,
    Precio DECIMAL,
    SubTotal DECIMAL,
    Total DECIMAL,
    UsuarioCreacion TEXT,
    UsuarioModificacion TEXT,
    ValorDescuento DECIMAL,
    FechaEliminacion DATETIME,
    UsuarioEliminacion TEXT
);

CREATE TABLE DocumentoDetalleRetencion (
    IdDocumentoDetalleRetencion INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    BaseImponible DECIMAL,
    DetalleDocumento TEXT,
    FechaCreacion DATETIME,
    FechaModificacion DATETIME,
    IdCodigoRetencion INTEGER,
    IdDocumentoCabeceraRetencion INTEGER,
    IdUnidadMedida INTEGER,
    PorcentajeRetencionIngresado DECIMAL,
    TotalRetencion DECIMAL,
    UsuarioCreacion TEXT,
    UsuarioModificacion TEXT,
    FechaEliminacion DATETIME,
    UsuarioEliminacion TEXT
);

CREATE TABLE DocumentoFacturaReembolsoCabecera (
    IdDocumentoFacturaReembolsoCabecera INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    ClaveAccesoXML TEXT,
    CodVendedor TEXT,
    ComprobantevDescuentoTotal DECIMAL,
    ComprobantevIvatotal DECIMAL,
    ComprobantevIvatotalIva5 DECIMAL,
    ComprobantevIvatotalIva8 DECIMAL,
    ComprobantevSubSinImpuesto DECIMAL,
    ComprobantevSubtotal DECIMAL,
    ComprobantevSubtotal0 DECIMAL,
    ComprobantevSubtotal12 DECIMAL,
    ComprobantevSubtotal5 DECIMAL,
    ComprobantevSubtotalExcento DECIMAL,
    ComprobantevSubtotalIva8 DECIMAL,
    ComprobantevSubtotalNoIva DECIMAL,
    ComprobantevTotal DECIMAL,
    Descripcion TEXT,
    DiasCredito INTEGER,
    DireccionMatriz TEXT,
    DireccionSucursal TEXT,
    DocAutorizado INTEGER,
    DocEnviar INTEGER,
    DocFirmado INTEGER,
    DocXmlGenerado INTEGER,
    EsOrdenFacturacionCargada INTEGER,
    EstablecimientoReembolso TEXT,
    FechaAutorizacion DATETIME,
    FechaCreacion DATETIME,
    FechaEmision DATETIME,
    FechaEmisionDocumentoObjetoRetencio DATETIME,
    FechaVencimiento DATETIME,
    IdEmpresa INTEGER,
    IdEmpresaReceptora INTEGER,
    IdEstablecimiento INTEGER,
    IdFormaPago INTEGER,
    IdPersona INTEGER,
    IdPuntoVenta INTEGER,
    IdRegimen INTEGER,
    IdTipoDocumento INTEGER,
    IdTipoDocumentoObjetoRetencion INTEGER,
    IdTipoIdentificacion INTEGER,
    IdTipoTipoPersona INTEGER,
    Info1Direccion TEXT,
    Info2Email TEXT,
    NumAutorizacionDOcumentoObjetoRetencion TEXT,
    NumDocumento TEXT,
    PorcentajeDescuento DECIMAL,
    ProvReembolso TEXT,
    PuntoEmision TEXT,
    Secuencial TEXT,
    SecuencialNumAutorizacionDOcumentoObjetoRetencion TEXT,
    UsuarioCreacion TEXT
);

CREATE TABLE DocumentoFacturaReembolsoDetalle (
    IdDocumentoFacturaReembolsoCabeceraDetalle INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Cantidad DECIMAL,
    Descuento DECIMAL,
    DetalleDocumento TEXT,
    FechaCreacion DATETIME,
    FechaModificacion DATETIME,
    IdDocumentoFacturaReembolsoCabecera INTEGER,
    IdProducto INTEGER,
    IdUnidadMedida INTEGER,
    Precio DECIMAL,
    SubTotal DECIMAL,
    Total DECIMAL,
    UsuarioCreacion TEXT,
    UsuarioModificacion TEXT,
    ValorDescuento DECIMAL
);

CREATE TABLE DocumentoFacturaReembolsoDetalleComprobante (
    IdDocumentoFacturaReembolsoDetalleComprobante INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    BaseImponible DECIMAL,
    Comprobante TEXT,
    DetalleDocumento TEXT,
    FechaCreacion DATETIME,
    FechaModificacion DATETIME,
    IdDocumentoFacturaReembolsoCabecera INTEGER,
    IdImpuesto INTEGER,
    TotalImpuestoReembolso DECIMAL,
    UsuarioCreacion TEXT,
    UsuarioModificacion TEXT,
    FechaEliminacion DATETIME,
    UsuarioEliminacion TEXT
);

CREATE TABLE DocumentoGuiaRemisionCabecera (
    IdDocumentoaGuiRemisionCabecera INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    ClaveAccesoComprobanteRelacionado TEXT,
    ClaveAccesoXML TEXT,
    Descripcion TEXT,
    DireccionMatriz TEXT,
    DireccionSucursal TEXT,
    DocAnulado INTEGER,
    DocAutorizado INTEGER,
    DocEnviar INTEGER,
    DocFirmado INTEGER,
    DocRecibido INTEGER,
    DocRide INTEGER,
    DocXmlGenerado INTEGER,
    FechaAnulacion DATETIME,
    FechaCreacion DATETIME,
    FechaEmision DATETIME,
    FechaEmisionComprobanteRelacionado DATETIME,
    FechaFinTransporte DATETIME,
    FechaInicioTransporte DATETIME,
    FechaModificacion DATETIME,
    IdEmpresa INTEGER,
    IdEstablecimiento INTEGER,
    IdEstablecimientoDestino INTEGER,
    IdPersona INTEGER,
    IdPuntoVenta INTEGER,
    IdTipoDocumento INTEGER,
    IdTransportista INTEGER,
    Info1Direccion TEXT,
    Info2Email TEXT,
    MensajeErrorCorreoEnviado TEXT,
    MensajeErrorDocAutorizado TEXT,
    MensajeErrorDocRecibido TEXT,
    MensajeErrorDocRide TEXT,
    MensajeErrorDocXmlGenerado TEXT,
    MensajeErrorocFirmado TEXT,
    MotivoTranslado TEXT,
    NumDocumento INTEGER,
    Placa TEXT,
    PuntoLlegada TEXT,
    PuntoPartida TEXT,
    Ruta TEXT,
    Secuencial TEXT,
    SecuencialComprobanteRelacionado TEXT,
    UsuarioCreacion TEXT,
    UsuarioModificacion TEXT,
    DocCobrado INTEGER,
    FechaAutorizacion DATETIME,
    FechaEntrega DATETIME,
    IdTipoDocumentoDocumentoRelacionado INTEGER,
    Destino TEXT,
    DestinatarioIdentificacion TEXT,
    DestinatarioRazonSocial TEXT,
    DocumentoAduanero TEXT,
    DestinatarioCodigoEstablecimiento TEXT
);

CREATE TABLE DocumentoGuiaRemisionDetalle (
    IdDocumentoGuiaRemisionDetalle INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Cantidad DECIMAL,
    FechaCreacion DATETIME,
    FechaModificacion DATETIME,
    IdDocumentoGuiaRemisionCabecera INTEGER,
    IdProducto INTEGER,
    IdUnidadMedida INTEGER,
    UsuarioCreacion TEXT,
    UsuarioModificacion TEXT,
    Descripcion TEXT,
    FechaEliminacion DATETIME,
    UsuarioEliminacion TEXT
);

CREATE TABLE Empresa (
    IdEmpresa INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Ciudad TEXT,
    Correo TEXT,
    Direccion TEXT,
    EsAgenteRetencion INTEGER,
    EsContribuyenteEspecial INTEGER,
    FechaCreacion DATETIME,
    IdActividadEconomica INTEGER,
    IdRegimen INTEGER,
    IdTipoContribuyenteRimpe INTEGER,
    IdTipoExportador INTEGER,
    IdUsuario INTEGER,
    ImpresionPos INTEGER,
    Movil TEXT,
    NombreActividadEconomica TEXT,
    NombreComercial TEXT,
    NumDecimales INTEGER,
    NumeroResolucion TEXT,
    ObligadoLlevarContabilidad INTEGER,
    RazonSocial TEXT,
    ResolucionContribuyenteEspecial TEXT,
    Ruc TEXT,
    RutaImagen TEXT,
    Telefono TEXT,
    UsuarioCreacion TEXT,
    leyendaestablecimientos TEXT,
    leyendapuntoemision TEXT,
    UsuarioModificacion TEXT,
    FechaModificacion DATETIME
);

CREATE TABLE Establecimiento (
    IdEstablecimiento INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Codigo TEXT,
    Direccion TEXT,
    FechaCreacion DATETIME,
    IdEmpresa INTEGER,
    IdUsuario INTEGER,
    Nombre TEXT,
    RutaLogo TEXT,
    RutaWebLogo TEXT,
    UsuarioCreacion TEXT,
    FechaModificacion DATETIME,
    UsuarioModificacion TEXT,
    FechaEliminacion DATETIME,
    UsuarioEliminacion TEXT
);

CREATE TABLE FilasOrdenFacturacion (
    IdFilasOrdenFacturacion INTEGER PRIMARY KEY AUTOINCREMENT,
    IdDocumentoGenerado INTEGER,
    IdOrdenFacturacion INTEGER
);

CREATE TABLE FormaPago (
    IdFormaPago INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Codigo TEXT,
    Nombre TEXT
);

CREATE TABLE Impuesto (
    IdImpuesto INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Nombre TEXT,
    Tarifa DECIMAL,
    Codigo TEXT
);

CREATE TABLE ImpuestoByDate (
    IdImpuestoByDate INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    FechaFin DATETIME,
    FechaInicio DATETIME,
    FechaRegistro DATETIME,
    IdImpuesto INTEGER,
    IdProducto INTEGER,
    UsuarioRegistro TEXT,
    FechaEliminacion DATETIME,
    UsuarioEliminacion TEXT
);

CREATE TABLE NotaCreditoCabecera (
    IdNotaCreditoCabecera INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    ClaveAccesoXML TEXT,
    CodVendedor TEXT,
    ComprobantevDescuentoTotal DECIMAL,
    ComprobantevIvatotal DECIMAL,
    ComprobantevSubSinImpuesto DECIMAL,
    ComprobantevSubtotal DECIMAL,
    ComprobantevSubtotal0 DECIMAL,
    ComprobantevSubtotal12 DECIMAL,
    ComprobantevSubtotalNoIva DECIMAL,
    ComprobantevTotal DECIMAL,
    Descripcion TEXT,
    DiasVencimiento INTEGER,
    DireccionMatriz TEXT,
    DireccionSucursal TEXT,
    DocAnulado INTEGER,
    DocAutorizado INTEGER,
    DocEnviar INTEGER,
    DocFirmado INTEGER,
    DocRecibido INTEGER,
    DocRide INTEGER,
    DocXmlGenerado INTEGER,
    FechaCobrado DATETIME,
    FechaCreacion DATETIME,
    FechaEmision DATETIME,
    FechaModificacion DATETIME,
    FechaVencimiento DATETIME,
    IdEmpresa INTEGER,
    IdEstablecimiento INTEGER,
    IdFormaPago INTEGER,
    IdPersona INTEGER,
    IdPuntoVenta INTEGER,
    IdTipoDocumento INTEGER,
    IdTipoDocumentoModificado INTEGER,
    Info1Direccion TEXT,
    Info2Email TEXT,
    MensajeErrorCorreoEnviado TEXT,
    MensajeErrorDocAutorizado TEXT,
    MensajeErrorDocRecibido TEXT,
    MensajeErrorDocRide TEXT,
    MensajeErrorDocXmlGenerado TEXT,
    MensajeErrorocFirmado TEXT,
    NumDocModificado TEXT,
    PorcentajeDescuento DECIMAL,
    RazonModificacion TEXT,
    Secuencial TEXT,
    UsuarioCreacion TEXT,
    UsuarioModificacion TEXT,
    FechaAnulacion DATETIME
);

CREATE TABLE NotaCreditoDetalle (
    IdNotaCreditoDetalle INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Cantidad DECIMAL,
    Descuento DECIMAL,
    DetalleDocumento TEXT,
    FechaCreacion DATETIME,
    FechaModificacion DATETIME,
    IdNotaCreditoCabecera INTEGER,
    IdProducto INTEGER,
    IdUnidadMedida INTEGER,
    Precio DECIMAL,
    SubTotal DECIMAL,
    Total DECIMAL,
    UsuarioCreacion TEXT,
    UsuarioModificacion TEXT,
    ValorDescuento DECIMAL,
    FechaEliminacion DATETIME,
    UsuarioEliminacion TEXT
);

CREATE TABLE NotaDebitoCabecera (
    IdNotaDebitoCabecera INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    ClaveAccesoXML TEXT,
    ComprobantevDescuentoTotal DECIMAL,
    ComprobantevIvatotal DECIMAL,
    ComprobantevSubSinImpuesto DECIMAL,
    ComprobantevSubtotal DECIMAL,
    ComprobantevSubtotal0 DECIMAL,
    ComprobantevSubtotal12 DECIMAL,
    ComprobantevSubtotalNoIva DECIMAL,
    ComprobantevTotal DECIMAL,
    Descripcion TEXT,
    DireccionMatriz TEXT,
    DireccionSucursal TEXT,
    DocAnulado INTEGER,
    DocAutorizado INTEGER,
    DocCobrado INTEGER,
    DocEnviar INTEGER,
    DocFirmado INTEGER,
    DocRecibido INTEGER,
    DocRide INTEGER,
    DocXmlGenerado INTEGER,
    DocumentoModificaClaveAccesoXML TEXT,
    DocumentoModificaRazonModificacion TEXT,
    DocumentoModificaSecuencial TEXT,
    DocumentoModificaValorModificacion DECIMAL,
    FechaAnulacion DATETIME,
    FechaCobrado DATETIME,
    FechaCreacion DATETIME,
    FechaEmision DATETIME,
    FechaModificacion DATETIME,
    FechaVencimiento DATETIME,
    IdEmpresa INTEGER,
    IdEstablecimiento INTEGER,
    IdImpuesto INTEGER,
    IdPersona INTEGER,
    IdPuntoVenta INTEGER,
    IdTipoDocumento INTEGER,
    Info1Direccion TEXT,
    Info2Email TEXT,
    MensajeErrorCorreoEnviado TEXT,
    MensajeErrorDocAutorizado TEXT,
    MensajeErrorDocRecibido TEXT,
    MensajeErrorDocRide TEXT,
    MensajeErrorDocXmlGenerado TEXT,
    MensajeErrorocFirmado TEXT,
    NumDocumento INTEGER,
    PorcentajeDescuento DECIMAL,
    Secuencial TEXT,
    UsuarioCreacion TEXT,
    UsuarioModificacion TEXT,
    FechaAutorizacion DATETIME,
    IdTipoDocumentoModifica INTEGER,
    pathDocXmlGenerado TEXT,
    pathDocFirmado TEXT,
    pathDocRecibido TEXT,
    pathDocAutorizado TEXT,
    pathDocRide TEXT
);

CREATE TABLE NotaDebitoDetalle (
    IdNotaDebitoDetalle INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Cantidad DECIMAL,
    Descuento DECIMAL,
    DetalleDocumento TEXT,
    FechaCreacion DATETIME,
    IdNotaDebitoCabecera INTEGER,
    IdProducto INTEGER,
    IdUnidadMedida INTEGER,
    Precio DECIMAL,
    SubTotal DECIMAL,
    Total DECIMAL,
    UsuarioCreacion TEXT,
    ValorDescuento DECIMAL
);

CREATE TABLE OrdenFacturacion (
    IdOrdenFacturacion INTEGER PRIMARY KEY AUTOINCREMENT,
    FechaMaximaFacturacion DATETIME
);

CREATE TABLE Persona (
    IdPersona INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Ciudad TEXT,
    Correo TEXT,
    Correo2 TEXT,
    Direccion TEXT,
    EsAgenteRetencion INTEGER,
    EsCliente INTEGER,
    EsContribuyenteEspecial INTEGER,
    EsProveedor INTEGER,
    Extranjero INTEGER,
    FechaCreacion DATETIME,
    FechaEliminacion DATETIME,
    IdEmpresa INTEGER,
    IdRegimen INTEGER,
    IdTipoIdentificacion INTEGER,
    IdTipoTipoPersona INTEGER,
    IdUsuario INTEGER,
    Identificacion TEXT,
    Movil TEXT,
    NombreComercial TEXT,
    NumIdentificacion TEXT,
    NumeroResolucion TEXT,
    ObligadoLlevarContabilidad INTEGER,
    RazonSocial TEXT,
    Ruc TEXT,
    Telefono TEXT,
    UsuarioCreacion TEXT,
    UsuarioEliminacion TEXT,
    FechaModificacion DATETIME,
    UsuarioModificacion TEXT
);

CREATE TABLE PlanesxUsuarios (
    IdPlanesxUsuarios INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    CantidadDocumentosEmitidos INTEGER,
    FechaCreacion DATETIME,
    FechaFinalPlan DATETIME,
    FechaInicialPlan DATETIME,
    IdEmpresa INTEGER,
    IdTipoPlan INTEGER,
    IdUsuario INTEGER,
    UsuarioCreacion TEXT,
    Valor DECIMAL,
    VigenciaPlan INTEGER,
    FechaEliminacion DATETIME,
    UsuarioEliminacion TEXT,
    FechaModificacion DATETIME,
    UsuarioModificacion TEXT
);

CREATE TABLE PorcentajeCodigoRetencion (
    IdPorcentajeCodigoRetencion INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    IdCodigoRetencion INTEGER,
    EsValorMaximo INTEGER,
    Porcentaje DECIMAL,
    AplicaDesde DATETIME,
    AplicaHasta DATETIME
);

CREATE TABLE Producto (
    IdProducto INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Codigo TEXT,
    CodigoAuxiliar TEXT,
    Descripcion TEXT,
    FechaCreacion DATETIME,
    FechaModificacion DATETIME,
    IdCategoria INTEGER,
    IdEmpresa INTEGER,
    IdEstablecimiento INTEGER,
    IdImpuesto INTEGER,
    IdTipoArticulo INTEGER,
    IdUnidadMedida INTEGER,
    Nombre TEXT,
    Precio DECIMAL,
    PrecioManual INTEGER,
    ProductoIva INTEGER,
    UsuarioCreacion TEXT,
    UsuarioModificacion TEXT,
    FechaEliminacion DATETIME,
    UsuarioEliminacion TEXT
);

CREATE TABLE ProformaCabecera (
    IdProformaCabecera INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    CodVendedor TEXT,
    ComprobantevDescuentoTotal DECIMAL,
    ComprobantevIvatotal DECIMAL,
    ComprobantevIvatotal5 DECIMAL,
    ComprobantevIvatotal8 DECIMAL,
    ComprobantevSubSinImpuesto DECIMAL,
    ComprobantevSubtotal DECIMAL,
    ComprobantevSubtotal0 DECIMAL,
    ComprobantevSubtotal12 DECIMAL,
    ComprobantevSubtotal5 DECIMAL,
    ComprobantevSubtotal8 DECIMAL,
    ComprobantevSubtotalNoIva DECIMAL,
    ComprobantevTotal DECIMAL,
    Descripcion TEXT,
    DiasCredito INTEGER,
    DireccionMatriz TEXT,
    DireccionSucursal TEXT,
    FechaCreacion DATETIME,
    FechaEmision DATETIME,
    FechaModificacion DATETIME,
    FechaVencimiento DATETIME,
    IdEmpresa INTEGER,
    IdEstablecimiento INTEGER,
    IdFormaPago INTEGER,
    IdPersona INTEGER,
    IdPuntoVenta INTEGER,
    IdTipoDocumento INTEGER,
    Info1Direccion TEXT,
    Info2Email TEXT,
    NumDocumento TEXT,
    PorcentajeDescuento DECIMAL,
    Secuencial TEXT,
    UsuarioCreacion TEXT,
    UsuarioModificacion TEXT
);

CREATE TABLE ProformaDetalle (
    IdProformaDetalle INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Cantidad DECIMAL,
    Descuento DECIMAL,
    DetalleDocumento TEXT,
    FechaCreacion DATETIME,
    FechaModificacion DATETIME,
    IdProducto INTEGER,
    IdProformaCabecera INTEGER,
    IdUnidadMedida INTEGER,
    Precio DECIMAL,
    SubTotal DECIMAL,
    Total DECIMAL,
    UsuarioCreacion TEXT,
    UsuarioModificacion TEXT,
    ValorDescuento DECIMAL,
    FechaEliminacion DATETIME,
    UsuarioEliminacion TEXT
);

CREATE TABLE PuntoVenta (
    IdPuntoVenta INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Codigo TEXT,
    FechaCreacion DATETIME,
    IdEmpresa INTEGER,
    IdEstablecimiento INTEGER,
    IdUsuario INTEGER,
    Nombre TEXT,
    UsuarioCreacion TEXT,
    FechaEliminacion DATETIME,
    UsuarioEliminacion TEXT,
    FechaModificacion DATETIME,
    UsuarioModificacion TEXT
);

CREATE TABLE Regimen (
    IdRegimen INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Descripcion TEXT
);

CREATE TABLE SecuenciaDocumentos (
    IdSecuenciaDocumento INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    IdEmpresa INTEGER,
    IdEstablecimiento INTEGER,
    IdPuntoVenta INTEGER,
    IdTipoDocumento INTEGER,
    SecuenciaDocumento INTEGER
);

CREATE TABLE Tbdatosfacturacionelectronica (
    IdTbdatosfacturacionelectronica INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    IdUsuario INTEGER,
    RutaFirma TEXT,
    ClaveFirma TEXT
);

CREATE TABLE TbrutasXml (
    IdTbrutasXml INTEGER PRIMARY KEY AUTOINCREMENT,
    FkComprobanteVenta INTEGER,
    RutaXml TEXT,
    RutaFirmado TEXT,
    RutaAutorizado TEXT
);

CREATE TABLE TipoArticulo (
    IdTipoArticulo INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    CodigoArticulo TEXT,
    Nombre TEXT
);

CREATE TABLE TipoContribuyenteRimpe (
    IdTipoContribuyenteRimpe INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Codigo TEXT,
    Descripcion TEXT
);

CREATE TABLE TipoDocumento (
    IdTipoDocumento INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Codigo TEXT,
    DocumentoSri INTEGER,
    FechaCreacion DATETIME,
    IdEmpresa INTEGER,
    Nombre TEXT,
    SecuenciaDocumento INTEGER,
    UsuarioCreacion TEXT
);

CREATE TABLE TipoEmision (
    IdTipoEmision INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Tipo TEXT
);

CREATE TABLE TipoExportador (
    IdTipoExportador INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Codigo TEXT,
    Nombre TEXT
);

CREATE TABLE TipoIdentificacion (
    IdTipoIdentificacion INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Descripcion TEXT
);

CREATE TABLE TipoPersona (
    IdTipoPersona INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Nombre TEXT,
    Codigo TEXT
);

CREATE TABLE TipoPlan (
    IdTipoPlan INTEGER PRIMARY KEY AUTOINCREMENT,
    Valor DECIMAL,
    DuracionMeses INTEGER
);

CREATE TABLE TipoRetencion (
    IdTipoRetencion INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Tipo TEXT
);

CREATE TABLE Transportista (
    IdTransportista INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Correo TEXT,
    FechaCreacion DATETIME,
    FechaEliminacion DATETIME,
    FechaModificacion DATETIME,
    IdEmpresa INTEGER,
    IdTipoIdentificacion INTEGER,
    Identificacion TEXT,
    Matricula TEXT,
    RazonSocial TEXT,
    Telefono TEXT,
    UsuarioCreacion TEXT,
    UsuarioEliminacion TEXT,
    UsuarioModificacion TEXT
);

CREATE TABLE UnidadMedida (
    IdUnidadMedida INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    Nombre TEXT,
    Codigo TEXT,
    IdEmpresa INTEGER
);

CREATE TABLE UsuariosxEmpresa (
    IdUsuariosxEmpresa INTEGER PRIMARY KEY AUTOINCREMENT,
    Activo INTEGER,
    FechaCreacion DATETIME,
    IdEmpresa INTEGER,
    IdEstablecimiento INTEGER,
    IdUsuario INTEGER,
    UsuarioCreacion TEXT,
    TodosEstablecimientos INTEGER
);

-- Catálogos
INSERT INTO Impuesto (IdImpuesto, Activo, Nombre, Tarifa, Codigo) VALUES
    (1, 1, 'IVA 12%', 12, '2'),
    (2, 1, 'IVA 0%', 0, '0'),
    (3, 1, 'NO OBJETO DE IVA', 0, '6'),
    (4, 1, 'IVA 14%', 14, '3'),
    (5, 1, 'IVA 8%', 8, '8'),
    (6, 1, 'IVA 15%', 15, '4'),
    (7, 1, 'IVA 5%', 5, '5');
INSERT INTO UnidadMedida (IdUnidadMedida, Activo, Nombre, Codigo) VALUES (1, 1, 'Unidad', 'UND');
INSERT INTO TipoArticulo (IdTipoArticulo, Activo, Nombre, CodigoArticulo) VALUES (1, 1, 'Bien', 'B'), (2, 1, 'Servicio', 'S');
INSERT INTO TipoIdentificacion (IdTipoIdentificacion, Activo, Descripcion) VALUES
    (1, 1, 'Ruc'), (2, 1, 'Cedula'), (3, 1, 'Pasaporte'), (4, 1, 'Venta a consumidor final');
INSERT INTO TipoDocumento (IdTipoDocumento, Activo, Codigo, DocumentoSri, FechaCreacion, IdEmpresa, Nombre, SecuenciaDocumento, UsuarioCreacion) VALUES
    (1, 1, '03', 1, '2024-01-01 00:00:00', 0, 'Liquidación de compra de bienes o servicios', 1, 'SYSTEM'),
    (2, 1, '01', 1, '2024-01-01 00:00:00', 0, 'Factura', 1, 'SYSTEM'),
    (3, 1, '05', 1, '2024-01-01 00:00:00', 0, 'Nota de débito', 1, 'SYSTEM'),
    (4, 1, '04', 1, '2024-01-01 00:00:00', 0, 'Nota de crédito', 1, 'SYSTEM'),
    (5, 1, '06', 1, '2024-01-01 00:00:00', 0, 'Guía de remisión', 1, 'SYSTEM'),
    (6, 1, '07', 1, '2024-01-01 00:00:00', 0, 'Comprobante de retención', 1, 'SYSTEM'),
    (7, 1, '001', 1, '2024-01-01 00:00:00', 0, 'Proforma', 1, 'SYSTEM'),
    (8, 1, '001', 0, '2024-01-01 00:00:00', 0, 'Orden de facturación', 1, 'SYSTEM');
INSERT INTO TipoRetencion (IdTipoRetencion, Activo, Tipo) VALUES (1, 1, 'Impuesto a la Renta'), (2, 1, 'IVA');
INSERT INTO CodigoRetencion (IdCodigoRetencion, Activo, DescripcionRetencion, FechaCreacion, IdTipoRetencion, Codigo) VALUES
    (1, 1, 'Honorarios profesionales y demás pagos por servicios relacionados con el título profesional', '2015-01-01 00:00:00', 1, '303'),
    (2, 1, 'Servicios predomina el intelecto no relacionados con el título profesional', '2015-01-01 00:00:00', 1, '304'),
    (3, 1, 'Transferencia de bienes muebles de naturaleza corporal', '2015-01-01 00:00:00', 1, '312'),
    (4, 1, 'Dividendos distribuidos a personas naturales residentes', '2015-01-01 00:00:00', 1, '327'),
    (5, 1, 'Otras compras de bienes y servicios no sujetas a retención', '2015-01-01 00:00:00', 1, '332'),
    (6, 1, 'Retención del 10% del IVA', '2015-01-01 00:00:00', 2, '9'),
    (7, 1, 'Retención del 20% del IVA', '2015-01-01 00:00:00', 2, '10'),
    (8, 1, 'Retención del 30% del IVA', '2015-01-01 00:00:00', 2, '1'),
    (9, 1, 'Retención del 70% del IVA', '2015-01-01 00:00:00', 2, '2'),
    (10, 1, 'Retención del 100% del IVA', '2015-01-01 00:00:00', 2, '3');
INSERT INTO PorcentajeCodigoRetencion (IdPorcentajeCodigoRetencion, Activo, IdCodigoRetencion, EsValorMaximo, Porcentaje, AplicaDesde, AplicaHasta) VALUES
    (1, 1, 1, 0, 0.10, '2015-01-01 00:00:00', NULL),
    (2, 1, 2, 0, 0.08, '2015-01-01 00:00:00', NULL),
    (3, 1, 3, 0, 0.01, '2015-01-01 00:00:00', '2022-12-31 00:00:00'),
    (4, 1, 3, 0, 0.0175, '2023-01-01 00:00:00', NULL),
    (5, 1, 4, 1, 0.25, '2015-01-01 00:00:00', NULL),
    (6, 1, 5, 0, 0, '2015-01-01 00:00:00', NULL),
    (7, 1, 6, 0, 0.10, '2015-01-01 00:00:00', NULL),
    (8, 1, 7, 0, 0.20, '2015-01-01 00:00:00', NULL),
    (9, 1, 8, 0, 0.30, '2015-01-01 00:00:00', NULL),
    (10, 1, 9, 0, 0.70, '2015-01-01 00:00:00', NULL),
    (11, 1, 10, 0, 1, '2015-01-01 00:00:00', NULL);
INSERT INTO FormaPago (IdFormaPago, Activo, Codigo, Nombre) VALUES
    (1, 1, '01', 'SIN UTILIZACION DEL SISTEMA FINANCIERO'), (2, 1, '15', 'COMPENSACIÓN DE DEUDAS'),
    (3, 1, '16', 'TARJETA DE DÉBITO'), (4, 1, '17', 'DINERO ELECTRÓNICO'), (5, 1, '18', 'TARJETA PREPAGO'),
    (6, 1, '19', 'TARJETA DE CRÉDITO'), (7, 1, '20', 'OTROS CON UTILIZACION DEL SISTEMA FINANCIERO'), (8, 1, '21', 'ENDOSO DE TÍTULOS');
INSERT INTO TipoEmision (IdTipoEmision, Activo, Tipo) VALUES (1, 1, 'Normal');
INSERT INTO Regimen (IdRegimen, Activo, Descripcion) VALUES
    (1, 1, 'Régimen General'), (2, 1, 'Contribuyente Régimen RIMPE'), (3, 1, 'Contribuyente Especial'), (4, 1, 'Régimen Simplificado para Sociedades');
INSERT INTO TipoContribuyenteRimpe (IdTipoContribuyenteRimpe, Activo, Codigo, Descripcion) VALUES (1, 1, '01', 'Emprendedor'), (2, 1, '02', 'Negocio Popular');
INSERT INTO TipoPersona (IdTipoPersona, Activo, Nombre, Codigo) VALUES (1, 1, 'Natural', '01'), (2, 1, 'Jurídica', '02');
INSERT INTO TipoExportador (IdTipoExportador, Activo, Codigo, Nombre) VALUES (1, 1, '01', 'Exportador de bienes'), (2, 1, '02', 'Exportador de servicios');
INSERT INTO ActividadEconomica (IdActividadEconomica, Activo, Codigo, Nombre) VALUES
    (1, 1, 'G4711.01', 'Venta al por menor de gran variedad de productos en tiendas'),
    (2, 1, 'M6920.01', 'Actividades de contabilidad, teneduría de libros y auditoría'),
    (3, 1, 'J6201.01', 'Actividades de diseño y programación informática');
INSERT INTO TipoPlan (IdTipoPlan, Valor, DuracionMeses) VALUES (1, 10.00, 1), (2, 55.00, 6), (3, 100.00, 12);
