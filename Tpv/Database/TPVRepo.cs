using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Database
{
    /// <summary>
    /// Repositorio del TPV sobre MariaDB/MySQL. Cada entidad Cs* es una fila de la tabla de su nombre sin "Cs" en minúsculas
    /// (CsOperacion_detalle -> operacion_detalle); cada propiedad de tipo simple es la columna del mismo nombre; "id" es la clave.
    /// La cadena de conexión es la que nombra el ajuste TPVConnectionStringName.
    /// </summary>
    public partial class TPVRepo
    {
        /// <summary>
        /// Connection string cached after the first read. Null means the next GetConexion reads it
        /// again from configuration, and ResetInstance sets it back to null.
        /// </summary>
        static string cadena_conexion;

        /// <summary>
        /// Every call opens a new connection, and the caller owns it and must dispose it, as
        /// Ejecutar does with using. The underlying connections come from the MySqlConnector pool,
        /// which is why ResetInstance clears the pools.
        /// </summary>
        static MySqlConnection GetConexion()
        {
            // The setting holds the name of a connectionStrings entry, not the string itself. If
            // the setting or the entry is missing, this line throws NullReferenceException.
            if (cadena_conexion == null)
                cadena_conexion = ConfigurationManager.ConnectionStrings[ConfigurationManager.AppSettings["TPVConnectionStringName"]].ConnectionString;
            MySqlConnection conexion = new MySqlConnection(cadena_conexion);
            conexion.Open();
            return conexion;
        }

        /// <summary>
        /// Vuelve a crear las conexiones (tras "Connection must be valid and open") y a leer su cadena.
        /// </summary>
        public static void ResetInstance()
        {
            // Drops pooled connections so broken ones are not handed out again. Setting the string
            // to null makes the next GetConexion read it again.
            MySqlConnection.ClearAllPools();
            cadena_conexion = null;
        }

        /// <summary>
        /// Ejecuta _sql con los parámetros @0, @1... y devuelve cada fila leída por _fila (o, sin _fila, la primera columna de la primera).
        /// </summary>
        static List<object> Ejecutar(string _sql, IList<object> _parametros, Func<MySqlDataReader, object> _fila)
        {
            using (MySqlConnection conexion = GetConexion())
            using (MySqlCommand comando = new MySqlCommand(_sql, conexion))
            {
                // Parameters are positional. @i is _parametros[i], so the SQL must use exactly
                // this numbering from @0.
                for (int i = 0; i < _parametros.Count; i++)
                    comando.Parameters.AddWithValue("@" + i, _parametros[i]); // un enum va como su número
                // In a batch such as "INSERT ...; SELECT LAST_INSERT_ID()" the INSERT gives no
                // result set, so the scalar is the SELECT's value. With no rows the list holds
                // null.
                if (_fila == null)
                    return new List<object> { comando.ExecuteScalar() };
                List<object> filas = new List<object>();
                using (MySqlDataReader lector = comando.ExecuteReader())
                    while (lector.Read()) filas.Add(_fila(lector));
                return filas;
            }
        }

        /// <summary>
        /// T must be the entity deriving from Record&lt;T&gt;, so that tabla and columnas are
        /// computed once for each entity type.
        /// </summary>
        public class Record<T> where T : Record<T>, new()
        {
            public int Id { get; set; }

            /// <summary>
            /// CsArqueo_Caja becomes arqueo_caja. Every entity name must have at least two
            /// characters before the table name.
            /// </summary>
            static readonly string tabla = typeof(T).Name.Substring(2).ToLower();
            // las propiedades de navegación (entidades, listas) quedan fuera de la tabla
            static readonly PropertyInfo[] columnas = typeof(T).GetProperties()
                .Where(p => p.CanWrite && p.Name != "Id" && EsSimple(Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType)).ToArray();

            /// <summary>
            /// Only these types, and their nullable forms, are columns. Any other property type,
            /// such as Guid, byte[] or another entity, is treated as navigation and is never saved
            /// or read.
            /// </summary>
            static bool EsSimple(Type _tipo)
            {
                return _tipo.IsPrimitive || _tipo.IsEnum || _tipo == typeof(string) || _tipo == typeof(decimal) || _tipo == typeof(DateTime);
            }

            #region guardar
            /// <summary>
            /// Inserta la fila si es nueva (Id = 0; después Id y lo que genera la base de datos, como ticket_num, quedan leídos) o la actualiza.
            /// </summary>
            public void Save()
            {
                // Values are taken in columnas order, which fixes the @i numbering of both
                // statements.
                List<object> valores = columnas.Select(p => p.GetValue(this)).ToList();
                // Id 0 means a new row. An Id that no row has just updates nothing, and no error
                // is raised.
                if (Id == 0)
                {
                    Id = Convert.ToInt32(Ejecutar("INSERT INTO " + tabla + " (" + string.Join(", ", columnas.Select(p => p.Name)) + ") VALUES ("
                        + string.Join(", ", columnas.Select((p, i) => "@" + i)) + "); SELECT LAST_INSERT_ID()", valores, null)[0]);
                    // Reads the inserted row back so values set by the database overwrite the
                    // local ones. First throws if the row cannot be read.
                    Copy(GetObject(Id).First());
                }
                else
                {
                    // Id goes last, so with columns a, b, c the statement is "UPDATE t SET a = @0,
                    // b = @1, c = @2 WHERE id = @3".
                    valores.Add(Id);
                    Ejecutar("UPDATE " + tabla + " SET " + string.Join(", ", columnas.Select((p, i) => p.Name + " = @" + i)) + " WHERE id = @" + columnas.Length, valores, null);
                }
            }

            public void Delete()
            {
                Ejecutar("DELETE FROM " + tabla + " WHERE id = @0", new object[] { Id }, null);
            }

            /// <summary>
            /// Copia las columnas de _origen; el Id local se queda.
            /// </summary>
            public void Copy(T _origen)
            {
                // Only simple columns are copied. Cached navigation values stay as they were.
                foreach (PropertyInfo p in columnas)
                    p.SetValue(this, p.GetValue(_origen));
            }

            /// <summary>
            /// UPDATE de la tabla con el resto de la sentencia (_sql, "SET x=@0 WHERE ...") y sus parámetros.
            /// </summary>
            public static int Update(string _sql, params object[] _parametros)
            {
                // _sql is appended as it is, so its @0, @1... must match _parametros. The result
                // is the ROW_COUNT() of the UPDATE.
                return Convert.ToInt32(Ejecutar("UPDATE " + tabla + " " + _sql + "; SELECT ROW_COUNT()", _parametros, null)[0]);
            }
            #endregion

            #region obtener
            public static IEnumerable<T> GetObject(int _id)
            {
                return GetObjectBy("id", _id);
            }

            public static IEnumerable<T> GetAll()
            {
                return GetAll(null, null);
            }

            public static IEnumerable<T> GetAll(object _campos_devolver, string _orden)
            {
                return Consulta("", null, null, Lista(_campos_devolver), Lista(_orden));
            }

            public static IEnumerable<T> GetObjectBy(string _campo, object _valor)
            {
                return GetObjectBy(_campo, _valor, null, null);
            }

            public static IEnumerable<T> GetObjectBy(string _campo, object _valor, object _campos_devolver, string _orden)
            {
                return Consulta("", Lista(_campo), new List<object> { _valor }, Lista(_campos_devolver), Lista(_orden));
            }

            public static IEnumerable<T> GetObjectBy(List<object> _campos, List<object> _valores)
            {
                return GetObjectBy(_campos, _valores, null, null);
            }

            /// <summary>
            /// Filas cuyas _campos cumplen _valores (todas). _campos_devolver: una fila por cada valor distinto de esos campos; _orden: ORDER BY.
            /// </summary>
            public static IEnumerable<T> GetObjectBy(List<object> _campos, List<object> _valores, List<object> _campos_devolver, List<object> _orden)
            {
                return Consulta("", _campos, _valores, _campos_devolver, _orden);
            }

            /// <summary>
            /// Filas de la tabla (alias a) unida a _tabla por _campo1 = _campo2, con _campo = _valor.
            /// </summary>
            public static IEnumerable<T> GetObjectJoin(string _tabla, string _campo1, string _campo2, string _campo, object _valor)
            {
                return GetObjectJoin(Lista(_tabla), Lista(_campo1), Lista(_campo2), Lista(_campo), new List<object> { _valor }, null, null);
            }

            public static IEnumerable<T> GetObjectJoin(List<object> _tablas, List<object> _campos1, List<object> _campos2, List<object> _campos, List<object> _valores, List<object> _campos_devolver)
            {
                return GetObjectJoin(_tablas, _campos1, _campos2, _campos, _valores, _campos_devolver, null);
            }

            public static IEnumerable<T> GetObjectJoin(List<object> _tablas, List<object> _campos1, List<object> _campos2, List<object> _campos, List<object> _valores, List<object> _campos_devolver, List<object> _orden)
            {
                // The alias "a" exists only in joins. Columns that appear in both tables must be
                // written a.x in _campos. _campos1 and _campos2 need at least _tablas.Count
                // entries.
                string join = " a";
                for (int i = 0; i < _tablas.Count; i++)
                    join += " JOIN " + _tablas[i] + " ON " + _campos1[i] + " = " + _campos2[i];
                return Consulta(join, _campos, _valores, _campos_devolver, _orden);
            }

            static List<object> Lista(object _valor)
            {
                return _valor == null ? null : new List<object> { _valor };
            }

            static IEnumerable<T> Consulta(string _join, IList<object> _campos, IList<object> _valores, IList<object> _agrupar, IList<object> _orden)
            {
                // The join can repeat a row of this table, and DISTINCT a.* keeps one copy of
                // each.
                string sql = "SELECT " + (_join == "" ? "*" : "DISTINCT a.*") + " FROM " + tabla + _join;
                List<object> parametros = new List<object>();
                // Numbering follows parametros, not the field index, because IS/LIKE conditions
                // add no parameter. Fields [x, y, z] with values ["IS NULL", 5, "> 0"] give "x IS
                // NULL AND y = @0 AND z > @1". _valores needs at least as many entries as _campos.
                if (_campos != null && _campos.Count > 0)
                    sql += " WHERE " + string.Join(" AND ", _campos.Select((c, i) => Condicion(c.ToString(), _valores[i], parametros)));
                if (_agrupar != null && _agrupar.Count > 0)
                    sql += " GROUP BY " + string.Join(", ", _agrupar);
                if (_orden != null && _orden.Count > 0)
                    sql += " ORDER BY " + string.Join(", ", _orden);
                // ToArray reads every row before the connection is disposed, so the result is
                // never lazy.
                return Ejecutar(sql, parametros, Leer).Cast<T>().ToArray();
            }

            /// <summary>
            /// campo = @n. Un texto que empieza por "IS " o "LIKE " va tal cual ("IS NULL", "LIKE 'x%'"); uno que empieza por un operador
            /// y un espacio ("> 0", ">= 2024-05-01 10:00:00Z") compara con ese operador; una fecha sin hora es ese día entero.
            /// </summary>
            static string Condicion(string _campo, object _valor, List<object> _parametros)
            {
                string operador = "=";
                string texto = _valor as string;
                if (texto != null && Regex.IsMatch(texto, "^(IS|LIKE) "))
                    return _campo + " " + texto;
                // A value that is not a string never matches and keeps "=".
                Match m = Regex.Match(texto ?? "", "^(<=|>=|<>|!=|<|>|=) (.*)$");
                if (m.Success)
                {
                    operador = m.Groups[1].Value;
                    // The part after the operator is always sent as a string parameter, never as a
                    // number or DateTime.
                    _valor = m.Groups[2].Value;
                }
                else if (_valor is DateTime && ((DateTime)_valor).TimeOfDay == TimeSpan.Zero)
                    _campo = "DATE(" + _campo + ")";
                // A DateTime at exactly midnight is also taken as the whole day.
                _parametros.Add(_valor);
                return _campo + " " + operador + " @" + (_parametros.Count - 1);
            }

            static object Leer(MySqlDataReader _lector)
            {
                T objeto = new T();
                for (int i = 0; i < _lector.FieldCount; i++)
                {
                    // Names are matched ignoring case. Columns with no property, navigation
                    // properties and NULL values are skipped, so the property keeps its default.
                    PropertyInfo p = typeof(T).GetProperty(_lector.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (p == null || !(p.Name == "Id" || columnas.Contains(p)) || _lector.IsDBNull(i)) continue;
                    Type tipo = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                    // Enums are built from the stored number. ChangeType converts types such as
                    // long to int, and a value out of range throws OverflowException.
                    p.SetValue(objeto, tipo.IsEnum ? Enum.ToObject(tipo, _lector.GetValue(i)) : Convert.ChangeType(_lector.GetValue(i), tipo, CultureInfo.InvariantCulture));
                }
                return objeto;
            }
            #endregion

            #region navegación
            // Las propiedades de navegación se leen por su clave al pedirlas y se guardan mientras la clave no cambie;
            // la que se asigna se queda hasta la siguiente asignación. Una clave vacía (null, 0, "") no lee nada.
            Dictionary<string, object[]> relaciones = new Dictionary<string, object[]>();
            static readonly object asignada = new object();

            /// <summary>
            /// The entry is [key, value]. It is read again only when the key changes, unless it was
            /// assigned. Keys are compared with Equals, so a boxed long 5 is not equal to an int 5.
            /// Only int 0, "" and null count as empty. A null that was read is cached like any
            /// other value.
            /// </summary>
            R Relacion<R>(string _nombre, object _clave, Func<R> _leer) where R : class
            {
                object[] r;
                if (!relaciones.TryGetValue(_nombre, out r) || (r[0] != asignada && !Equals(r[0], _clave)))
                    relaciones[_nombre] = r = new object[] { _clave, _clave == null || _clave.Equals(0) || _clave.Equals("") ? null : _leer() };
                return (R)r[1];
            }

            /// <summary>
            /// _nombre is the calling property, so each navigation property has its own cache slot.
            /// </summary>
            protected R Uno<R>(object _clave, string _campo = "id", [CallerMemberName] string _nombre = null) where R : Record<R>, new()
            {
                return Relacion(_nombre, _clave, () => Record<R>.GetObjectBy(_campo, _clave).FirstOrDefault());
            }

            protected List<R> Varios<R>(object _clave, string _campo, [CallerMemberName] string _nombre = null) where R : Record<R>, new()
            {
                return Relacion(_nombre, _clave, () => Record<R>.GetObjectBy(_campo, _clave).ToList());
            }

            /// <summary>
            /// After an assignment the key is ignored until the next Asignar. Assigning null caches
            /// null.
            /// </summary>
            protected void Asignar(object _valor, [CallerMemberName] string _nombre = null)
            {
                relaciones[_nombre] = new object[] { asignada, _valor };
            }
            #endregion
        }
    }
}
