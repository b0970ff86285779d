/*
 * Base for parking fee calculation around one entry/exit record. The constructor finds the
 * vehicle's monthly user, or else a department user looked up by plate, and copies that holder's
 * validity window into _start and _end. Get_ChargeAmount runs the subclass's Get_TotalAmount and,
 * only when that filled _listContent, hands the steps to SaveChargequerycost. GetInstance picks
 * the concrete calculator.
 */
using System;
using System.Collections.Generic;
using ACS_Parking.Model;
using Util;

namespace PakingVideo_ParkingCharge
{
    /// <summary>
    /// 抽象类，实现了一些基础方法
    /// </summary>
    public abstract class AbstractCharge
    {
        /// <summary>
        /// Entry/exit record supplied at construction; its Serial and CarCode drive the holder
        /// lookups and the error log.
        /// </summary>
        protected tc_usercrdtm_in _model_UserCrdtmIn = null;
        protected tc_userinfo _model_user = null;
        protected view_deptuser _model_deptuser = null;
        /// <summary>
        /// Validity window of the resolved holder; both stay null when no holder is found.
        /// </summary>
        protected DateTime? _start = null;
        protected DateTime? _end = null;
        private bool isSaveChargeQuery = false;

        /// <summary>
        /// 抽象方法，供子类重写：真正的计算
        /// </summary>
        /// <param name="enter"></param>
        /// <param name="leave"></param>
        /// <param name="model_chargerule"></param>
        /// <param name="jmStopTimeMinutes"></param>
        /// <returns></returns>
        protected abstract decimal Get_TotalAmount(DateTime enter, DateTime leave, tc_chargerule model_chargerule, double jmStopTimeMinutes);

        /// <summary>
        /// 抽象方法，供子类重写：保存计算过程
        /// </summary>
        protected abstract void SaveChargequerycost();

        /// <summary>
        /// 费用计算过程-List
        /// </summary>
        protected List<Content> _listContent = new List<Content>();

        /// <summary>
        /// 公用部分
        /// </summary>
        public AbstractCharge(tc_usercrdtm_in model_UserCrdtmIn, tc_userinfo model_user, view_deptuser model_deptuser)
        {
            _model_UserCrdtmIn = model_UserCrdtmIn;
            _model_user = model_user;
            _model_deptuser = model_deptuser;

            // A user passed in is kept. Otherwise the card serial is preferred, and the plate is
            // used only when the serial is null or empty. This works because the bll fields'
            // initializers run before this constructor body.
            if (_model_user == null) { 
                // 查月租用户
                if(!string.IsNullOrEmpty(model_UserCrdtmIn.Serial)) _model_user = bll_user.GetModelBySerial(model_UserCrdtmIn.Serial);
                else _model_user = bll_user.GetModelByCarCode(model_UserCrdtmIn.CarCode);
            }

            // The department lookup runs only when no user was passed in or found and no
            // department user was given.
            if (_model_user == null && _model_deptuser == null)
            {
                _model_deptuser = bll_viewdeptuser.GetModelByCarCode(model_UserCrdtmIn.CarCode);
            }
            InitValidityTime();
        }
        /// <summary>
        /// 否保存计费记录-保存计算过程
        /// </summary>
        public bool IsSaveChargeQuery { get => isSaveChargeQuery; set => isSaveChargeQuery = value; }

        /// <summary>
        /// 初始化月租的有效时间
        /// </summary>
        public void InitValidityTime()
        {
            // A user record wins over a department user, so a vehicle matching both gets the
            // user's dates.
            if (_model_user != null)
            {
                _start = _model_user.Bgndt;
                _end = _model_user.Enddt;
            }
            else if (_model_deptuser != null)
            {
                _start = _model_deptuser.BeginDate;
                _end = _model_deptuser.EndDate;
            }
        }

        public ACS_Parking.BLL.tc_chargerule bll_chargerule = new ACS_Parking.BLL.tc_chargerule();
        public ACS_Parking.BLL.tc_userinfo bll_user = new ACS_Parking.BLL.tc_userinfo();
        public ACS_Parking.BLL.view_deptuser bll_viewdeptuser = new ACS_Parking.BLL.view_deptuser();

        /// <summary>
        /// 入场出场记录实体类
        /// </summary>
        public tc_usercrdtm_in model_UserCrdtmIn
        {
            get { return _model_UserCrdtmIn; }
        }

        /// <summary>
        /// 计费
        /// </summary>
        public decimal Get_ChargeAmount(DateTime enter, DateTime leave, tc_chargerule model_chargerule, double jmStopTimeMinutes)
        {
            decimal amount = 0;
            try
            {
                amount = Get_TotalAmount(enter, leave, model_chargerule, jmStopTimeMinutes);

                // Subclasses record their steps in _listContent during Get_TotalAmount; an empty
                // list means nothing is saved.
                if (_listContent.Count != 0)
                {
                    SaveChargequerycost();
                }
            }
            catch (Exception e)
            {
                // The failure is logged and passed on, so the caller never takes it for a free
                // stay.
                LogFile.WriteErrorLogMessage("车牌号" + _model_UserCrdtmIn.CarCode + ",自定义算费异常：" + e.ToString());
                throw;
            }

            return amount;
        }

        /// <summary>
        /// 根据 入场出场实体类 获取 对应的 算费实现类
        /// </summary>
        public static AbstractCharge GetInstance(tc_usercrdtm_in model_UserCrdtmIn)
        {
            // Every record gets the one-day calculator, whatever its contents.
            return new OneDayCharge(model_UserCrdtmIn);
        }
    }
}
