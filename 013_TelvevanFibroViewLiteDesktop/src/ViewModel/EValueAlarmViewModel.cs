/*
 * Shows one popup in one of several modes, chosen by the view container's title. The titles
 * "QCFirst", "QCSecond" and "QCThird" each hide the E-value alarm panel and switch on a QC panel
 * with its own tip text, while any other title keeps the E-value panel that is visible by default.
 * The container payload is used in three ways: its string form is the message on load, Close
 * replaces it with the cancel-alarm flag in E-value mode, and Retry and Continue treat it as a
 * list of callbacks. Every command ends by closing the container with false.
 */
using System;
using Telvevan.Core;
using Telvevan.Core.Presentation;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{

    using System.Collections.Generic;

    public class EValueAlarmViewModel : ViewModelBase
    {
        /// <summary>
        /// Each command runs its private handler and has no can-execute condition.
        /// </summary>
        public EValueAlarmViewModel(IServiceContainer container)
            : base(container)
        {
            CloseCommand = new RelayCommand(Close);
            ReTryCommand = new RelayCommand(Retry);
            ContinueCommand = new RelayCommand(Continue);
        }

        private string _message;

        private bool _isCancelAlarm;

        /// <summary>
        /// Starts true, so the E-value panel shows unless OnViewLoaded matches one of the QC
        /// titles.
        /// </summary>
        private bool canShowEView = true;

        private bool canShowQCView = false;

        private bool canShowQCContinue = false;

        private bool canShowQCThird = false;

        private bool canShowGirdSpace = false;


        private string tipTxt = string.Empty;

        public string Message
        {
            get
            {
                return _message;
            }
            private set
            {
                SetProperty(ref _message, value);
            }
        }


        /// <summary>
        /// 页面载入完成事件处理函数
        /// </summary>
        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();

            // A null payload gives a null Message; any other object gives its ToString() result.
            this.Message = this.ViewContainer.Payload?.ToString();
            // These are separate checks, not an else-if chain, but the title can equal only one
            // string, so at most one branch runs. Each branch sets CanShowEView to false, which
            // also stops Close from overwriting the payload.
            if (this.ViewContainer.Title == "QCFirst")
            {
                this.CanShowEView = false;
                this.CanShowQCView = true;
                this.CanShowQCContinueView = false;
                

                this.TipTxt = "请重新检查后才可以上传报告";
            }

            if (this.ViewContainer.Title == "QCSecond")
            {
                this.TipTxt = "建议重新进行检查";
                this.CanShowEView = false;
                this.CanShowQCView = true;
                this.CanShowQCContinueView = true;
            }

            // Only this mode sets CanShowQCThird and CanShowGirdSpace. It clears the tip text and
            // hides both QC panels.
            if (this.ViewContainer.Title == "QCThird")
            {
                this.TipTxt = "";
                this.CanShowEView = false;
                this.CanShowQCView = false;
                this.CanShowQCThird = true;
                this.CanShowQCContinueView = false;
                
                this.CanShowGirdSpace = true;
                

            }
        }

        /// <summary>
        /// 是否取消报警
        /// </summary>
        public bool IsCancelAlarm
        {
            get { return this._isCancelAlarm; }
            set { this.SetProperty(ref this._isCancelAlarm, value); }
        }

        /// <summary>
        /// 关闭命令
        /// </summary>
        public RelayCommand CloseCommand { get; private set; }

        /// <summary>
        /// 继续上传命令
        /// </summary>
        public RelayCommand ContinueCommand { get; set; }

        /// <summary>
        /// 重试命令
        /// </summary>
        public RelayCommand ReTryCommand { get; set; }

        /// <summary>
        /// 是否显示 E值报警的界面
        /// </summary>
        public bool CanShowEView
        {
            get { return canShowEView; }
            set { this.SetProperty(ref this.canShowEView, value); }
        }

        /// <summary>
        /// 是否显示 QC提示界面
        /// </summary>
        public bool CanShowQCView
        {
            get { return canShowQCView; }
            set { this.SetProperty(ref this.canShowQCView, value); }
        }

        /// <summary>
        /// 是否显示 QC提示界面里的重新上传按钮
        /// </summary>
        public bool CanShowQCContinueView
        {
            get { return canShowQCContinue; }
            set { this.SetProperty(ref this.canShowQCContinue, value); }
        }

        /// <summary>
        /// 显示第3次及第3次以上的测量值 空空
        /// </summary>
        public bool CanShowGirdSpace
        {
            get { return canShowGirdSpace; }
            set { this.SetProperty(ref this.canShowGirdSpace, value); }
        }

        public bool CanShowQCThird
        {
            get { return canShowQCThird; }
            set { this.SetProperty(ref this.canShowQCThird, value); }
        }

        public string TipTxt
        {
            get { return tipTxt; }
            set { this.SetProperty(ref this.tipTxt, value); }
        }




        /// <summary>
        /// Nothing in this class assigns the Last* values, so they stay empty unless the view or
        /// another caller sets them.
        /// </summary>
        private string lastExamTime = string.Empty;
        public string LastExamTime
        {
            get { return lastExamTime; }
            set { this.SetProperty(ref this.lastExamTime, value); }
        }


        private string lastCAPMedian = string.Empty;
        public string LastCAPMedian
        {
            get { return lastCAPMedian; }
            set { this.SetProperty(ref this.lastCAPMedian, value); }
        }

        private string lastStiffnessMedian = string.Empty;

        public string LastStiffnessMedian
        {
            get { return lastStiffnessMedian; }
            set { this.SetProperty(ref this.lastStiffnessMedian, value); }
        }


        private string lastPos = string.Empty;
        public string LastPos
        {
            get { return lastPos; }
            set { this.SetProperty(ref this.lastPos, value); }
        }

        /// <summary>
        /// 关闭操作
        /// </summary>
        private void Close()
        {
            // Only in E-value mode is the payload replaced by the IsCancelAlarm bool, so the
            // caller reads the user's choice back through Payload or GetPayload. In QC modes the
            // payload is left as it was passed in.
            if (this.CanShowEView)
            {
                this.ViewContainer.Payload = this.IsCancelAlarm;
            }

            this.ViewContainer?.Close(false);
        }

        /// <summary>
        /// 重新检查操作
        /// </summary>
        private void Retry()
        {
            // Expects a List<object> with at least two items, where item 1 is the retry Action. A
            // non-list payload, a shorter list or a non-Action item invokes nothing, and the
            // dialog still closes.
            var actions = this.ViewContainer.Payload as List<object>;
            if (actions != null && actions.Count >= 2)
            {
                (actions[1] as Action)?.Invoke();
            }

            this.ViewContainer?.Close(false);
        }

        /// <summary>
        /// 继续上传操作
        /// </summary>
        private void Continue()
        {
            // Invokes item 0 as the continue Action, but still requires at least two items, the
            // same as Retry.
            var actions = this.ViewContainer.Payload as List<object>;
            if (actions != null && actions.Count >= 2)
            {
                (actions[0] as Action)?.Invoke();
            }

            this.ViewContainer?.Close(false);
        }

        /// <summary>
        /// 获取载荷
        /// </summary>
        /// <returns>载荷对象</returns>
        public object GetPayload()
        {
            // After Close in E-value mode this returns the boxed IsCancelAlarm value rather than
            // the original payload.
            return this.ViewContainer?.Payload;
        }
    }
}
