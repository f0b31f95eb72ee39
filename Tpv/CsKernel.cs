/*
 * Acts as the central service locator for the terminal. A Ninject kernel holds singleton
 * communications and log objects, and each business-logic object is created on the first read of
 * its property, usually given this kernel so it can reach the others. The constructor may build
 * the remote-operations and notice-server objects at once when their configuration flags are true.
 * Doing so reads Idu, which can start terminal validation through Logic_Communications.
 * Device-backed services (printer, card terminal, display) are kept only if their status check
 * passes. Session state shared through the kernel is the terminal id, the logged user and the
 * dictionary of operations in progress.
 */
using System;
using System.Collections.Generic;
using Ninject;
using Model;
using Communications;
using Log;
using System.Configuration;
using Print;

namespace Kernel
{
    public class CsKernel :IDisposable
    {
        /// <summary>
        /// Public so that logic objects can resolve the ICommunications and ILog singletons from
        /// it, as Logic_Log does when writing an entry.
        /// </summary>
        public IKernel n_kernel;

        Logic_Communications logic_communications;
        Logic_Producto logic_producto;
        Logic_Operacion logic_operacion;
        Logic_Historico_operacion logic_Historico_operacion;
        Logic_Usuario logic_usuario;
        Logic_Campanya logic_campanya;
        Logic_Log logic_log;
        Logic_Print logic_print;
        Logic_Datafono logic_datafono;
        Logic_Visor logic_visor;
        Aviso_Server.Logic_Aviso_Server logic_aviso_server;
        Remote_operations.Logic_Remote_operations logic_remote_operations;
        Logic_Descuento logic_descuento;
        Logic_Arqueo_caja logic_arqueo_caja;
        Print.Logic_Print_Etiquetas logic_print_etiquetas;        
        Logic_TarjetaVIP logic_tarjeta_vip;

        CsUsuario userLogged;
        /// <summary>
        /// Operations in progress keyed by an int; the dictionary is created on the first read of
        /// Operaciones_en_curso and is serialized into every log entry by Logic_Log.
        /// </summary>
        Dictionary<int, Logic_Operacion_en_curso> operaciones_en_curso;
        private string idu;

        public CsKernel()
        {
            try
            {
                n_kernel = new StandardKernel();

                // The bindings must exist before the flag checks below, because both services are
                // resolved from them; InSingletonScope makes every Get return the same instance,
                // so remote operations and the notice server share one communications object and
                // one log.
                n_kernel.Bind<ICommunications>().To<CsCommunications>().InSingletonScope();
                n_kernel.Bind<ILog>().To<csLog>().InSingletonScope();
                                
                // The flag is parsed with Convert.ToBoolean, so it must read "true" or "false" in
                // any letter case; a missing key fails on ToString and the exception leaves the
                // constructor. Passing Idu reads that property, which can trigger terminal
                // validation during construction.
                if (Convert.ToBoolean(ConfigurationSettings.AppSettings["remote_operations"].ToString()))
                    logic_remote_operations = new Remote_operations.Logic_Remote_operations((CsCommunications)n_kernel.Get<ICommunications>(), (csLog)n_kernel.Get<ILog>(), Idu);

                if (Convert.ToBoolean(ConfigurationSettings.AppSettings["aviso_server"].ToString()))
                    logic_aviso_server = new Aviso_Server.Logic_Aviso_Server((CsCommunications)n_kernel.Get<ICommunications>(), (csLog)n_kernel.Get<ILog>(), Idu);
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        public Logic_Operacion Logic_Operacion
        {
            get
            {
                // Same pattern as the other plain logic properties: the object is built once with
                // this kernel and the same instance is returned on later reads.
                if (logic_operacion == null) logic_operacion = new Logic_Operacion(this);
                return logic_operacion;
            }
        }

        public Logic_Historico_operacion Logic_Historico_operacion
        {
            get
            {
                if (logic_Historico_operacion == null) logic_Historico_operacion = new Logic_Historico_operacion(this);
                return logic_Historico_operacion;
            }
        }
        
        public Logic_Usuario Logic_Usuario
        {
            get
            {
                if (logic_usuario == null) logic_usuario = new Logic_Usuario(this);
                    return logic_usuario;
            }
        }

        public Logic_Communications Logic_Communications
        {
            get
            {
                if (logic_communications == null) logic_communications = new Logic_Communications(this);
                return logic_communications;
            }
        }

        public Logic_Producto Logic_Producto
        {
            get
            {
                if (logic_producto == null) logic_producto = new Logic_Producto(this);
                return logic_producto;
            }
        }

        public Logic_Log Logic_Log
        {
            get
            {
                if (logic_log == null) logic_log = new Logic_Log(this);
                return logic_log;
            }
        }

        public Remote_operations.Logic_Remote_operations Logic_Remote_operations
        {
            get
            {
                // While the flag is true and the field is still null, creation is tried again on
                // each read; when the flag is false the property returns null, so callers must
                // check for it.
                if (logic_remote_operations == null && Convert.ToBoolean(ConfigurationSettings.AppSettings["remote_operations"].ToString()))
                    logic_remote_operations = new Remote_operations.Logic_Remote_operations((CsCommunications)n_kernel.Get<ICommunications>(), (csLog)n_kernel.Get<ILog>(), Idu);
                return logic_remote_operations;
            }
        }
        
        public Logic_Campanya Logic_Campanya
        {
            get
            {
                if (logic_campanya == null) logic_campanya = new Logic_Campanya(this);
                return logic_campanya;
            }
        }

        public Logic_Descuento Logic_Descuento
        {
            get
            {
                if (logic_descuento == null) logic_descuento = new Logic_Descuento(this);
                return logic_descuento;
            }
        }

        public Logic_Print Logic_Print
        {
            get
            {
                if (logic_print == null)
                {
                    // The printer name comes from the "Printer" setting; CheckPrinterStatus(true)
                    // decides whether the object is kept.
                    logic_print = new Logic_Print(this, ConfigurationSettings.AppSettings["Printer"].ToString());
                    if (!logic_print.CheckPrinterStatus(true))
                    {
                        // On a failed check the object is disposed and null is returned; the field
                        // stays null, so the next read builds and checks a new printer object.
                        logic_print.Dispose();
                        logic_print = null;
                    }
                }
                return logic_print;
            }
        }

        public Logic_Datafono Logic_Datafono
        {
            get
            {
                if (logic_datafono == null)
                {
                    logic_datafono = new Logic_Datafono(this);
                    // A failed card-terminal check discards the object and the property returns
                    // null; the next read tries again.
                    if (!logic_datafono.CheckStatus()) logic_datafono = null;
                }
                return logic_datafono;
            }
        }

        public Logic_Visor Logic_Visor
        {
            get
            {
                if (logic_visor == null)
                {
                    logic_visor = new Logic_Visor(this);
                    // A failed display check disposes the object and returns null, so callers of
                    // Logic_Visor must handle null.
                    if (!logic_visor.CheckStatus())
                    {
                        logic_visor.Dispose();
                        logic_visor = null;
                    }
                }
                return logic_visor;
            }
        }

        public Aviso_Server.Logic_Aviso_Server Logic_Aviso_Server
        {
            get
            {
                // Because && short-circuits, Idu is read only when the field is null and the flag
                // is true; if validation leaves Idu null, the property returns null.
                if (logic_aviso_server == null && Convert.ToBoolean(ConfigurationSettings.AppSettings["aviso_server"].ToString()) && Idu != null)
                    logic_aviso_server = new Aviso_Server.Logic_Aviso_Server((CsCommunications)n_kernel.Get<ICommunications>(), (csLog)n_kernel.Get<ILog>(), Idu);
                return logic_aviso_server;
            }
        }
        
        public Logic_Arqueo_caja Logic_Arqueo_caja
        {
            get
            {
                if (logic_arqueo_caja == null) logic_arqueo_caja = new Logic_Arqueo_caja(this);
                return logic_arqueo_caja;
            }
        }

        public Print.Logic_Print_Etiquetas Logic_Print_Etiquetas
        {
            get
            {
                if (logic_print_etiquetas == null)
                {
                    // This object gets only the "printer_etiquetas" name, not the kernel, so it
                    // cannot reach the other services through it.
                    logic_print_etiquetas = new Logic_Print_Etiquetas(ConfigurationSettings.AppSettings["printer_etiquetas"].ToString());
                }
                return logic_print_etiquetas;
            }
        }

        public Logic_TarjetaVIP Logic_TarjetaVIP
        {
            get
            {
                if (logic_tarjeta_vip == null) logic_tarjeta_vip = new Logic_TarjetaVIP(this);
                return logic_tarjeta_vip;
            }
        }

        public string Idu
        {
            get
            {
                if (idu == null)
                {
                    // The getter assigns nothing itself: it returns whatever idu holds after
                    // ValidateTPV, and the private field changes only through the setter below, so
                    // Idu stays null unless that call sets it.
                    Logic_Communications.ValidateTPV(ConfigurationSettings.AppSettings["user"].ToString(), ConfigurationSettings.AppSettings["password"].ToString());
                }

                return idu;
            }
            set
            {
                // Null and empty strings are ignored, so once set the terminal id cannot be
                // cleared through this property.
                if (value != null && value != "")
                    idu = value;
            }
        }

        public CsUsuario UserLogged
        {
            get
            {
                return userLogged;
            }

            set
            {
                // A null value is ignored, so the logged user cannot be reset to null through this
                // setter.
                if (value != null)
                    userLogged = value;
            }
        }

        public Dictionary<int, Logic_Operacion_en_curso> Operaciones_en_curso
        {
            get
            {
                if (operaciones_en_curso == null)
                    operaciones_en_curso = new Dictionary<int, Logic_Operacion_en_curso>();

                return operaciones_en_curso;
            }
            set
            {
                // Assigning null is ignored; the existing dictionary, or the one created lazily by
                // the getter, stays in place.
                if (value != null)
                    operaciones_en_curso = value;
            }
        }

        #region IDISPOSABLE
        public void Dispose()
        {
            try
            {
                // Only services that were actually created are released; the display is cleared
                // before it is disposed.
                if (logic_remote_operations != null) logic_remote_operations.Dispose();
                if (n_kernel != null) n_kernel.Dispose();
                if (logic_visor != null)
                {
                    logic_visor.Clear();
                    logic_visor.Dispose();
                }
                if (logic_aviso_server != null) logic_aviso_server.Dispose();
                if (logic_print != null) logic_print.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
        #endregion
    }
}
