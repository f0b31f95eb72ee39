/*
 * Reads campaign records from the local repository, and pulls campaigns from the communications
 * layer either to store them locally or to show them in a combo box. UpdateCampanyas and
 * LoadCampanyas both filter the remote list by the comma-separated ids in the campanyas_activas
 * app setting, and take every campaign when that setting is absent. Saving copies each campaign
 * onto the stored record with the same Campanya_id, or onto a new object, and reports progress
 * through an optional BackgroundWorker. IsTypeNice sorts a campaign id against the six id
 * constants.
 */
using Database;
using Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace Kernel
{
    public class Logic_Campanya
    {
        /// <summary>
        /// Shared kernel, used to reach Logic_Communications for the remote campaign list.
        /// </summary>
        private CsKernel kernel;
        /// <summary>
        /// Campaign ids are compared as strings by IsTypeNice: the three OUTLET_ ids give false and
        /// the three NICE_AND_CRAZY_ ids give true.
        /// </summary>
        public const string OUTLET_ST_JUST = "4438";
        public const string OUTLET_DIAGONAL427 = "20390";
        public const string OUTLET_DIAGONAL445 = "21209";
        public const string NICE_AND_CRAZY_ST_JUST = "15433";
        public const string NICE_AND_CRAZY_DIAGONAL427 = "19315";
        public const string NICE_AND_CRAZY_DIAGONAL445 = "21208";

        public Logic_Campanya(CsKernel _kernel)
        {
            kernel = _kernel;
        }

        /// <summary>
        /// Looks up by primary id and returns the first match, or null when nothing is found.
        /// </summary>
        public CsCampanya GetCampanya(int _id)
        {
            try
            {
                List<CsCampanya> campanyas = TPVRepo.Record<CsCampanya>.GetObject(_id).ToList();
                if (campanyas != null && campanyas.Count > 0)
                    return campanyas[0];
                return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns null rather than an empty list when the repository holds no campaigns, so
        /// callers must check for null.
        /// </summary>
        public List<CsCampanya> GetAllCampanyas()
        {
            try
            {
                List<CsCampanya> campanyas = TPVRepo.Record<CsCampanya>.GetAll().ToList();
                if (campanyas != null && campanyas.Count > 0)
                {
                    return campanyas;
                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Spaces are stripped before splitting, so a setting of "4438, 15433" yields ["4438",
        /// "15433"]. A missing setting yields null, which the callers here treat as no filter.
        /// </summary>
        public List<string> GetCampanyasActivas()
        {
            try
            {
                if (System.Configuration.ConfigurationSettings.AppSettings["campanyas_activas"] != null)
                    return System.Configuration.ConfigurationSettings.AppSettings["campanyas_activas"].Replace(" ", "").Split(',').ToList();
                else
                    return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Fetches the remote campaigns, keeps those listed in the active setting (or all of them
        /// when it is unset) and saves them. Returns true even when nothing matched and nothing was
        /// saved. A null worker skips every progress report.
        /// </summary>
        public bool UpdateCampanyas(BackgroundWorker _backWorker)
        {
            try
            {
                if (_backWorker!=null)
                    _backWorker.ReportProgress(0, "Obteniendo Campañas...");
                List<CsCampanya> campanyas_necesarias = new List<CsCampanya>();
                List<CsCampanya> campanyas_api = kernel.Logic_Communications.GetCampanyas();
                List<string> campanya_config = GetCampanyasActivas();
                if (campanya_config!=null)
                {
                    foreach (CsCampanya campanya_api in campanyas_api)
                    {
                        if (campanya_config.Contains(campanya_api.Campanya_id))
                        {
                            campanyas_necesarias.Add(campanya_api);
                        }
                    }
                }
                else
                    campanyas_necesarias.AddRange(campanyas_api);

                if (campanyas_necesarias!=null&&campanyas_necesarias.Count>0)
                {
                    // Progress -1 carries the total count as user state, ahead of the per-campaign
                    // reports that SaveCampanyas numbers from 1.
                    if (_backWorker != null)
                        _backWorker.ReportProgress(-1, campanyas_necesarias.Count);
                    if (_backWorker != null)
                        _backWorker.ReportProgress(0, "Actualizando Campañas.");
                    SaveCampanyas(campanyas_necesarias, _backWorker);
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Saves campaigns one at a time in list order. cont is 1-based, so the third campaign
        /// reports progress 3 together with its Nombre.
        /// </summary>
        public bool SaveCampanyas(List<CsCampanya> _campanyas, BackgroundWorker _backWorker)
        {
            try
            {
                int cont = 0;
                foreach (CsCampanya campanya in _campanyas)
                {
                    cont++;
                    if (_backWorker != null)
                        _backWorker.ReportProgress(cont, "Actualizando campañas: " + campanya.Nombre);
                    SaveCampanyas(campanya);
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool SaveCampanyas(CsCampanya _campanya)
        {
            try
            {
                CsCampanya campanya = new CsCampanya();
                // Matches on campanya_id rather than the local primary key, so a campaign that is
                // already stored becomes the target instead of a second object.
                var campanyas = TPVRepo.Record<CsCampanya>.GetObjectBy("campanya_id", _campanya.Campanya_id);
                if (campanyas.ToList().Count > 0)
                    campanya = campanyas.ToList()[0];
                // Copy fills the target from the incoming campaign. When no stored row exists, the
                // target is the fresh object created above.
                campanya.Copy(_campanya);
                campanya.Save();
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Binds the same filtered remote list that UpdateCampanyas would save. When that list is
        /// empty it returns false without touching the combo box, so any earlier binding stays in
        /// place.
        /// </summary>
        public bool LoadCampanyas(ComboBox _cmbCampanya)
        {
            try
            {
                List<CsCampanya> lista_campanyas = new List<CsCampanya>();
                List<CsCampanya> campanyas_api = kernel.Logic_Communications.GetCampanyas();
                List<string> campanya_config = GetCampanyasActivas();
                if (campanya_config != null)
                {
                    foreach (CsCampanya campanya_api in campanyas_api)
                    {
                        if (campanya_config.Contains(campanya_api.Campanya_id))
                        {
                            lista_campanyas.Add(campanya_api);
                        }
                    }
                }
                else
                    lista_campanyas.AddRange(campanyas_api);
                if (lista_campanyas.Count > 0)
                {
                    _cmbCampanya.DataSource = lista_campanyas;
                    _cmbCampanya.DisplayMember = "Nombre";
                    _cmbCampanya.ValueMember = "Campanya_Id";
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Ids outside the six constants fall through the switch and return false. Only the three
        /// NICE_AND_CRAZY_ constants give true, so "15433" gives true while "4438" and "999" both
        /// give false.
        /// </summary>
        public bool IsTypeNice(string _campanya_id)
        {
            try
            {
                bool tipo_nice = false;
                switch (_campanya_id)
                {
                    case OUTLET_ST_JUST:
                        tipo_nice = false;
                        break;
                    case OUTLET_DIAGONAL427:
                        tipo_nice = false;
                        break;
                    case OUTLET_DIAGONAL445:
                        tipo_nice = false;
                        break;
                    case NICE_AND_CRAZY_ST_JUST:
                        tipo_nice = true;
                        break;
                    case NICE_AND_CRAZY_DIAGONAL427:
                        tipo_nice = true;
                        break;
                    case NICE_AND_CRAZY_DIAGONAL445:
                        tipo_nice = true;
                        break;
                }
                return tipo_nice;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

    }
}
