/*
 * Manages users: reads them from the local store through Record<CsUsuario>, refreshes them from
 * the communications layer, logs them in and checks their roles. Sync runs UpdateUsuarios, then
 * SaveUsuarios, then SaveUsuario, which matches each user by usuario_id and reports progress to an
 * optional BackgroundWorker. A successful ValidateUsuario stores the user in kernel.UserLogged,
 * which LoadUsuarioName and the role-only CheckUsuarioRol overload then read. Role checks combine
 * the group's roles and the user's own roles, and the user's own entries are applied last.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Configuration;
using static Database.TPVRepo;
using Model;
using Model.Interfaces;

namespace Kernel
{
    public class Logic_Usuario
    {
        /// <summary>
        /// The kernel supplies the communications layer and holds the logged-in user that this
        /// class reads and writes.
        /// </summary>
        private CsKernel kernel;
        public Logic_Usuario(CsKernel _kernel)
        {
            kernel = _kernel;
        }

        #region obtener
        public IUsuario GetUsuario(int _id)
        {
            // Looks up the user by id and returns the first match as IUsuario, or null when
            // nothing is found.
            List<CsUsuario> usuarios = Record<CsUsuario>.GetObject(_id).ToList();
            if (usuarios != null && usuarios.Count>0)
                return usuarios[0] as IUsuario;
            else
                return null;
        }
        public List<CsUsuario> GetAllUsuarios()
        {
            // Returns null rather than an empty list when the store has no users, so callers must
            // check for null.
            List<CsUsuario> usuarios = Record<CsUsuario>.GetAll().ToList();
            if (usuarios != null && usuarios.Count > 0)
                return usuarios;
            else
                return null;
        }
        #endregion

        #region actualizar
        public bool UpdateUsuarios(BackgroundWorker _backWorker)
        {
            try
            {
                if (_backWorker != null)
                    _backWorker.ReportProgress(0, "Obteniendo usuarios...");

                // When the remote list is null or empty nothing is saved, yet the method still
                // returns true.
                List<CsUsuario> usuarios = kernel.Logic_Communications.GetUsuarios();
                if (usuarios != null && usuarios.Count > 0)
                {
                    if (_backWorker != null)
                        _backWorker.ReportProgress(-1, usuarios.Count);
                    if (_backWorker != null)
                        _backWorker.ReportProgress(0, "Actualizando usuarios.");                    
                    SaveUsuarios(usuarios, _backWorker);
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public bool SaveUsuarios(List<CsUsuario> _usuarios, BackgroundWorker _backWorker)
        {
            try
            {
                int contador = 0;
                foreach (CsUsuario u in _usuarios)
                {
                    // contador is the user's position starting at 1 and is passed as the progress
                    // value, so the third user reports 3 whatever the total.
                    contador += 1;
                    if (_backWorker != null)
                        _backWorker.ReportProgress(contador, "Actualizando usuarios: " + u.Id);
                    
                    SaveUsuario(u);
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public bool SaveUsuario(CsUsuario _usuario)
        {
            try
            {
                // Starting from a new user means an unknown usuario_id ends up as a new record. A
                // stored match is reused instead.
                CsUsuario uResult = new CsUsuario();
                //cogemos el usuario activo
                var usuarios = Record<CsUsuario>.GetObjectBy("usuario_id", _usuario.Usuario_id);
                // If several records share the usuario_id, only the first one is updated.
                if (usuarios.ToList().Count > 0)
                    uResult = usuarios.ToList()[0];
                uResult.Copy(_usuario);
                uResult.Save();

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion actualizar

        #region login
        public bool ValidateUsuario(string _login, string _password)
        {
            try
            {
                // An empty user table and an unknown login give the same message.
                if (Record<CsUsuario>.GetAll().Count() > 0)
                {
                    //en local está almacenada la md5
                    CsUsuario uResult = new CsUsuario();
                    //cogemos el usuario activo
                    var usuarios = Record<CsUsuario>.GetObjectBy("login", _login);
                    if (usuarios.ToList().Count > 0)
                    {
                        // The method returns only true: a wrong password or a missing user is
                        // reported by an exception, never by false.
                        uResult = usuarios.ToList()[0];
                        //Comprobamos la contraseña..
                        if (uResult.Password!=Logic_Utils.MD5EncodePassword(_password))
                            throw new Exception("Contraseña incorrecta.");
                        // The user is stored as logged in only after the password matches. Role
                        // checks made without an explicit user depend on this.
                        kernel.UserLogged = uResult;
                        return true;
                    }
                    else
                        throw new Exception("No existe el usuario introducido.");
                }
                else
                    throw new Exception("No existe el usuario introducido.");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Mostar nombre del usuario logeado
        /// </summary>
        /// <param name="_control"></param>
        public void LoadUsuarioName(Control _control)
        {
            try
            {
                if (kernel.UserLogged != null)
                    _control.Text = kernel.UserLogged.Name;
                // Appends a test marker when the configured connection string name contains
                // "test". A missing TPVConnectionStringName key makes ToString throw.
                if (ConfigurationSettings.AppSettings["TPVConnectionStringName"].ToString().Contains("test"))
                    _control.Text += " (test)";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion login

        #region rol
        /// <summary>
        /// These values are compared with Rol_id in group and user role records through
        /// Convert.ToInt32.
        /// </summary>
        public enum Rol
        {
            Login = 1,
            Descuento = 2,
            Cambiar_precio = 3
        }
        /// <summary>
        /// Comprobar si el usuario tiene el rol especificado.
        /// </summary>
        /// <param name="_password">Contraseña del usuario.</param>
        /// <param name="_rol">Rol a validad</param>
        /// <param name="_mensaje">Mensaje de respuesta.</param>
        /// <returns></returns>
        public bool CheckUsuarioRol(string _password, Rol _rol, out string _mensaje)
        {
            try
            {
                bool permitido = false;
                CsUsuario usuario = null;
                // The user is found only by the hash of the password. When two users share a
                // password, the first record returned is the one checked.
                List<CsUsuario> users = Record<CsUsuario>.GetObjectBy("password", Logic_Utils.MD5EncodePassword(_password)).ToList();
                if (users.Count > 0)
                    usuario = users[0];

                if (usuario != null)
                {
                    return CheckUsuarioRol(usuario, _rol, out _mensaje);
                }
                else
                    _mensaje = "No existe ningún usuario con esta contraseña.";
                // Returns false with a not-found message when no user matches the password.
                return permitido;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Comprobar si el usuario tiene el rol especificado.
        /// </summary>
        /// <param name="_usuario">usuario</param>
        /// <param name="_rol">Rol a validad</param>
        /// <param name="_mensaje">Mensaje de respuesta.</param>
        /// <returns></returns>
        private bool CheckUsuarioRol(CsUsuario _usuario, Rol _rol, out string _mensaje)
        {
            try
            {
                // Starts denied. A missing group or role list simply has no effect on the result.
                bool permitido = false;
                //comprobamos las roles del grupo del usuario
                if (_usuario.Grupo != null && _usuario.Grupo.Grupo_rol != null)
                {
                    foreach (CsGrupo_rol gr in _usuario.Grupo.Grupo_rol)
                    {
                        // A later matching entry overwrites an earlier one, so the last flag for
                        // the role wins.
                        if (gr.Rol_id == Convert.ToInt32(_rol))
                            permitido = gr.Activo;
                    }
                }
                //comprobamos las roles del usuario
                if (_usuario.Usuario_rol != null)
                {
                    // This loop runs after the group loop, so any entry for the role at user level
                    // overrides the group's flag. For example, active in the group but inactive
                    // for the user gives false.
                    foreach (CsUsuario_rol ur in _usuario.Usuario_rol)
                    {
                        if (ur.Rol_id == Convert.ToInt32(_rol))
                            permitido = ur.Activo;
                    }
                }
                //comprobamos los permisos
                if (!permitido)
                    _mensaje = "No tiene permiso para realizar esta acción.";
                else
                    _mensaje = "";
                return permitido;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Comprobar si el usuario tiene el rol especificado.
        /// </summary>
        /// <param name="_rol">Rol a validad</param>
        /// <param name="_mensaje">Mensaje de respuesta.</param>
        /// <returns></returns>
        public bool CheckUsuarioRol(Rol _rol, out string _mensaje)
        {
            try
            {
                // Checks the user set by ValidateUsuario. With nobody logged in, the null user
                // makes reading Grupo throw.
                return CheckUsuarioRol(kernel.UserLogged, _rol, out _mensaje);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion rol
    }
}
