-- Esquema del TPV (MariaDB/MySQL): una tabla por entidad de Tpv/Model, una columna por propiedad.
-- Sin nombre de base de datos: se carga en la que se elija, p. ej. mariadb -h127.0.0.1 -ubackend -pbackend tpv < Tpv/tpv.sql

CREATE TABLE usuario (
  id INT AUTO_INCREMENT PRIMARY KEY,
  usuario_id INT NOT NULL DEFAULT 0,
  login VARCHAR(255),
  password VARCHAR(255),
  name VARCHAR(255),
  grupo_id INT NOT NULL DEFAULT 0
);
CREATE TABLE grupo (
  id INT AUTO_INCREMENT PRIMARY KEY,
  grupo_id INT NOT NULL DEFAULT 0
);
CREATE TABLE grupo_rol (
  id INT AUTO_INCREMENT PRIMARY KEY,
  grupo_id INT NOT NULL DEFAULT 0,
  rol_id INT NOT NULL DEFAULT 0,
  activo TINYINT(1) NOT NULL DEFAULT 0
);
CREATE TABLE usuario_rol (
  id INT AUTO_INCREMENT PRIMARY KEY,
  usuario_id INT NOT NULL DEFAULT 0,
  rol_id INT NOT NULL DEFAULT 0,
  activo TINYINT(1) NOT NULL DEFAULT 0
);
CREATE TABLE campanya (
  id INT AUTO_INCREMENT PRIMARY KEY,
  campanya_id VARCHAR(255),
  nombre VARCHAR(255)
);
CREATE TABLE producto (
  id INT AUTO_INCREMENT PRIMARY KEY,
  producto_id VARCHAR(255),
  campanya_id VARCHAR(255),
  marca VARCHAR(255),
  nombre VARCHAR(255),
  descripcion VARCHAR(255),
  deleted_at DATETIME
);
CREATE TABLE producto_atributos (
  id INT AUTO_INCREMENT PRIMARY KEY,
  producto_atributos_id VARCHAR(255),
  producto_id VARCHAR(255),
  atributo_nombre_1 VARCHAR(255),
  atributo_valor_1 VARCHAR(255),
  atributo_nombre_2 VARCHAR(255),
  atributo_valor_2 VARCHAR(255),
  atributo_nombre_3 VARCHAR(255),
  atributo_valor_3 VARCHAR(255),
  atributo_nombre_4 VARCHAR(255),
  atributo_valor_4 VARCHAR(255),
  deleted_at DATETIME
);
CREATE TABLE producto_datos (
  id INT AUTO_INCREMENT PRIMARY KEY,
  producto_datos_id VARCHAR(255),
  producto_atributos_id VARCHAR(255),
  ref_garleto VARCHAR(255),
  cod_ean VARCHAR(255),
  precio_venta DECIMAL(10,2) NOT NULL DEFAULT 0,
  precio_anterior DECIMAL(10,2) NOT NULL DEFAULT 0,
  precio_coste DECIMAL(10,2) NOT NULL DEFAULT 0,
  tipo_iva_venta_id INT NOT NULL DEFAULT 0,
  tipo_iva_coste_id INT NOT NULL DEFAULT 0,
  taxa DOUBLE NOT NULL DEFAULT 0,
  img_url VARCHAR(255),
  temporada VARCHAR(255),
  tarjetavip TINYINT(1) NOT NULL DEFAULT 0,
  deleted_at DATETIME
);
CREATE TABLE producto_sku (
  id INT AUTO_INCREMENT PRIMARY KEY,
  producto_sku_id VARCHAR(255),
  producto_sku VARCHAR(255),
  producto_datos_id VARCHAR(255),
  estado_sku_id INT NOT NULL DEFAULT 0,
  inventario_almacen_id VARCHAR(255),
  inventario_almacen_nombre VARCHAR(255),
  deleted_at DATETIME
);
CREATE TABLE tipo_iva (
  id INT AUTO_INCREMENT PRIMARY KEY,
  tipo_iva DECIMAL(5,2) NOT NULL DEFAULT 0
);
CREATE TABLE operacion (
  id INT AUTO_INCREMENT PRIMARY KEY,
  created_at DATETIME,
  updated_at DATETIME,
  usuario_id INT NOT NULL DEFAULT 0,
  tipo_operacion_id INT NOT NULL DEFAULT 0,
  terminal_id INT NOT NULL DEFAULT 0,
  ticket_num INT NOT NULL DEFAULT 0,
  tarjeta_vip VARCHAR(255),
  usuario_back_id INT NOT NULL DEFAULT 0,
  descuento_maximo DECIMAL(10,2) NOT NULL DEFAULT 0,
  descuento_id INT NOT NULL DEFAULT 0,
  codigo_descuento VARCHAR(255),
  total_cobrado DECIMAL(10,2) NOT NULL DEFAULT 0,
  operacion_vinculada_id INT NOT NULL DEFAULT 0
);
CREATE TABLE operacion_detalle (
  id INT AUTO_INCREMENT PRIMARY KEY,
  operacion_id INT NOT NULL DEFAULT 0,
  producto_sku_id VARCHAR(255),
  producto_sku VARCHAR(255),
  producto_datos_id VARCHAR(255),
  precio_venta DECIMAL(10,2) NOT NULL DEFAULT 0,
  created_at DATETIME,
  updated_at DATETIME,
  estado VARCHAR(255),
  anterior TINYINT(1) NOT NULL DEFAULT 0,
  operacion_detalle_vinculada_id INT NOT NULL DEFAULT 0,
  operacion_desglose_iva_id INT NOT NULL DEFAULT 0,
  descuento_id INT NOT NULL DEFAULT 0,
  descuento_precio_venta DECIMAL(10,2) NOT NULL DEFAULT 0,
  codigo_descuento VARCHAR(255)
);
CREATE TABLE operacion_desglose_iva (
  id INT AUTO_INCREMENT PRIMARY KEY,
  tipo_iva_id INT NOT NULL DEFAULT 0,
  base_imponible DECIMAL(10,2) NOT NULL DEFAULT 0,
  total_impuesto DECIMAL(10,2) NOT NULL DEFAULT 0,
  base_imponible_descuento DECIMAL(10,2) NOT NULL DEFAULT 0,
  total_impuesto_descuento DECIMAL(10,2) NOT NULL DEFAULT 0
);
CREATE TABLE tipo_operacion (
  id INT AUTO_INCREMENT PRIMARY KEY,
  nombre VARCHAR(255)
);
CREATE TABLE metodo_pago (
  id INT AUTO_INCREMENT PRIMARY KEY,
  nombre VARCHAR(255)
);
CREATE TABLE transaccion (
  id INT AUTO_INCREMENT PRIMARY KEY,
  importe DECIMAL(10,2) NOT NULL DEFAULT 0,
  metodo_pago_id INT NOT NULL DEFAULT 0,
  created_at DATETIME,
  updated_at DATETIME,
  efectivo DECIMAL(10,2) NOT NULL DEFAULT 0,
  cambio DECIMAL(10,2) NOT NULL DEFAULT 0,
  terminal VARCHAR(255),
  pedido VARCHAR(255),
  tarjetaclienterecibo VARCHAR(255),
  identificadorrts VARCHAR(255),
  respuesta TEXT
);
CREATE TABLE transaccion_has_operacion (
  id INT AUTO_INCREMENT PRIMARY KEY,
  transaccion_id INT NOT NULL DEFAULT 0,
  operacion_id INT NOT NULL DEFAULT 0,
  importe DECIMAL(10,2) NOT NULL DEFAULT 0
);
CREATE TABLE factura (
  id INT AUTO_INCREMENT PRIMARY KEY,
  operacion_id INT NOT NULL DEFAULT 0,
  ticket_num INT NOT NULL DEFAULT 0,
  total_cobrado DECIMAL(10,2) NOT NULL DEFAULT 0,
  base_imponible DECIMAL(10,2) NOT NULL DEFAULT 0,
  created_at DATETIME,
  updated_at DATETIME,
  nombre VARCHAR(255),
  nif VARCHAR(255),
  direccion VARCHAR(255),
  cp VARCHAR(255),
  factura_vinculada_id INT NOT NULL DEFAULT 0
);
CREATE TABLE factura_detalle (
  id INT AUTO_INCREMENT PRIMARY KEY,
  factura_id INT NOT NULL DEFAULT 0,
  marca VARCHAR(255),
  nombre VARCHAR(255),
  atributos VARCHAR(255),
  precio_venta DECIMAL(10,2) NOT NULL DEFAULT 0,
  base_imponible DECIMAL(10,2) NOT NULL DEFAULT 0,
  tipo_iva_id INT NOT NULL DEFAULT 0,
  tipo_operacion_id INT NOT NULL DEFAULT 0,
  created_at DATETIME,
  updated_at DATETIME
);
CREATE TABLE descuento (
  id INT AUTO_INCREMENT PRIMARY KEY,
  nombre VARCHAR(255),
  descuento DECIMAL(10,2) NOT NULL DEFAULT 0,
  importe_fijo DECIMAL(10,2) NOT NULL DEFAULT 0,
  acumulable TINYINT(1) NOT NULL DEFAULT 0,
  visible TINYINT(1) NOT NULL DEFAULT 0,
  automatico TINYINT(1) NOT NULL DEFAULT 0,
  aut_importe_minimo DECIMAL(10,2) NOT NULL DEFAULT 0,
  aut_fecha_inicial DATETIME,
  aut_fecha_final DATETIME
);
CREATE TABLE codigo_descuento (
  id INT AUTO_INCREMENT PRIMARY KEY,
  codigo_descuento VARCHAR(255),
  descuento_id INT NOT NULL DEFAULT 0,
  activo TINYINT(1) NOT NULL DEFAULT 0,
  unico_uso TINYINT(1) NOT NULL DEFAULT 0,
  uso TINYINT(1) NOT NULL DEFAULT 0,
  fecha_uso DATETIME,
  inicio DATETIME,
  fin DATETIME,
  importe_minimo DECIMAL(10,2) NOT NULL DEFAULT 0
);
CREATE TABLE remote_operations (
  id INT AUTO_INCREMENT PRIMARY KEY,
  created_at DATETIME,
  operacion_id INT NOT NULL DEFAULT 0,
  url VARCHAR(255),
  post TEXT,
  done TINYINT(1) NOT NULL DEFAULT 0,
  retries INT NOT NULL DEFAULT 0,
  terminal INT NOT NULL DEFAULT 0
);
CREATE TABLE historico_operacion (
  id INT AUTO_INCREMENT PRIMARY KEY,
  created_at DATETIME,
  updated_at DATETIME,
  terminal INT NOT NULL DEFAULT 0,
  tipo INT NOT NULL DEFAULT 0,
  usuario INT NOT NULL DEFAULT 0,
  importe DECIMAL(10,2) NOT NULL DEFAULT 0,
  metodo_pago_id INT NOT NULL DEFAULT 0,
  transaccion_id INT NOT NULL DEFAULT 0,
  responsable VARCHAR(255),
  observaciones VARCHAR(255),
  arqueo_caja_id INT NOT NULL DEFAULT 0
);
CREATE TABLE historico_operacion_detalle (
  id INT AUTO_INCREMENT PRIMARY KEY,
  historico_operacion_id INT NOT NULL DEFAULT 0,
  arqueo_caja_id INT NOT NULL DEFAULT 0,
  billete_500 INT NOT NULL DEFAULT 0,
  billete_200 INT NOT NULL DEFAULT 0,
  billete_100 INT NOT NULL DEFAULT 0,
  billete_50 INT NOT NULL DEFAULT 0,
  billete_20 INT NOT NULL DEFAULT 0,
  billete_10 INT NOT NULL DEFAULT 0,
  billete_5 INT NOT NULL DEFAULT 0,
  moneda_2 INT NOT NULL DEFAULT 0,
  moneda_1 INT NOT NULL DEFAULT 0,
  moneda_050 INT NOT NULL DEFAULT 0,
  moneda_020 INT NOT NULL DEFAULT 0,
  moneda_010 INT NOT NULL DEFAULT 0,
  moneda_005 INT NOT NULL DEFAULT 0,
  moneda_002 INT NOT NULL DEFAULT 0,
  moneda_001 INT NOT NULL DEFAULT 0,
  total DECIMAL(10,2) NOT NULL DEFAULT 0,
  created_at DATETIME
);
CREATE TABLE arqueo_caja (
  id INT AUTO_INCREMENT PRIMARY KEY,
  created_at DATETIME,
  terminal INT NOT NULL DEFAULT 0,
  responsable_apertura VARCHAR(255),
  responsable_cierre VARCHAR(255),
  saldo_inicial DECIMAL(10,2) NOT NULL DEFAULT 0,
  ingresos_ventas DECIMAL(10,2) NOT NULL DEFAULT 0,
  ingresos_otros DECIMAL(10,2) NOT NULL DEFAULT 0,
  devoluciones_ventas DECIMAL(10,2) NOT NULL DEFAULT 0,
  pagos_otros DECIMAL(10,2) NOT NULL DEFAULT 0,
  saldo_final_teorico DECIMAL(10,2) NOT NULL DEFAULT 0,
  saldo_final_real DECIMAL(10,2) NOT NULL DEFAULT 0,
  total_arqueo DECIMAL(10,2) NOT NULL DEFAULT 0,
  reposicion_caja DECIMAL(10,2) NOT NULL DEFAULT 0,
  retirado DECIMAL(10,2) NOT NULL DEFAULT 0
);

-- el número de ticket lo da la base de datos al crear la factura
CREATE TRIGGER factura_ticket_num BEFORE INSERT ON factura FOR EACH ROW SET NEW.ticket_num = (SELECT IFNULL(MAX(ticket_num), 0) + 1 FROM factura);

INSERT INTO tipo_operacion (id, nombre) VALUES (1, 'Venta'), (2, 'Devolucion'), (3, 'Devolucion_manual');
INSERT INTO metodo_pago (id, nombre) VALUES (1, 'Efectivo'), (2, 'Tarjeta'), (3, 'TPV Externo');
-- Tarjeta VIP: su % es el descuento máximo de la tarjeta; 3: cambio de precio a mano (RecalcularPVP)
INSERT INTO descuento (id, nombre) VALUES (1, 'Tarjeta VIP'), (3, 'Cambio de precio');
-- el tipo de IVA por defecto (ajuste iva_defecto)
INSERT INTO tipo_iva (tipo_iva) VALUES (21);
-- usuario del terminal (login tpv, contraseña tpv) hasta que llegan los del servidor
INSERT INTO usuario (usuario_id, login, password, name) VALUES (1, 'tpv', MD5('tpv'), 'Usuario TPV');
-- un descuento del 10 % desde 50 € y su código, de un solo uso
INSERT INTO descuento (id, nombre, descuento, visible, aut_importe_minimo) VALUES (4, 'Bienvenida 10%', 10, 1, 50);
INSERT INTO codigo_descuento (codigo_descuento, descuento_id, activo, unico_uso, inicio, fin, importe_minimo) VALUES ('BIENVENIDA10', 4, 1, 1, '2024-01-01', '2099-12-31', 50);
