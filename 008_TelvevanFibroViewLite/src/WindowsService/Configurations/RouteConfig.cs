/*
 * Builds the service's whole HTTP surface on the HttpConfiguration it is given, then fixes how
 * bodies are read and written. RegisterRoutes adds one named route per endpoint: each template is
 * a literal path, sometimes with placeholder segments, and its defaults pin the controller and
 * action, so the URL text never selects the action itself. Web API tries routes in the order they
 * were added, and a template only fits a path with the same number of segments, unless its
 * trailing placeholders are optional. Route names must be distinct, because the route collection
 * throws when a name is added twice. After routing, the formatter list is replaced by a single
 * Newtonsoft-based JSON formatter, so every action reads and writes JSON through those settings.
 */
using System.Web.Http;
using Newtonsoft.Json;
using System.Net.Http.Formatting;

namespace Telvevan.FibroViewLite.WindowsService.Configurations
{
    /// <summary>
    /// Holds only a static registration method and no fields. Calling RegisterRoutes twice on the
    /// same configuration would add every route name a second time, and the first repeated name
    /// throws an ArgumentException from the route collection.
    /// </summary>
    class RouteConfig
    {
        /// <summary>
        /// Fills config in two phases: the routing table first, then the formatter list. In each
        /// MapHttpRoute call, the defaults value 'controller' resolves to the class with that name
        /// plus a 'Controller' suffix (AppApi gives AppApiController). The 'action' value selects
        /// the method by action name. Any braces in the template become route values that bind to
        /// action parameters of the same name.
        /// </summary>
        public static void RegisterRoutes(HttpConfiguration config)
        {
            // A template with no placeholders matches only a path made of exactly those segments,
            // compared without regard to case, so '/ping' and '/PING' both reach AppApi.Ping. A
            // path such as '/ping/1' has an extra segment, so it skips this route and is tried
            // against the later ones. Which HTTP verbs the action accepts is decided on the
            // controller method, not here.
            config.Routes.MapHttpRoute(
                name: "ping",
                routeTemplate: "ping",
                defaults: new { controller = "AppApi", action = "Ping" }
            );
            // 'check/web' has two segments, so it never competes with the one-segment 'check'
            // route registered further down for EchoParameter. The literals and the segment count
            // decide which of the two a path reaches.
            config.Routes.MapHttpRoute(
                name: "CheckWeb",
                routeTemplate: "check/web",
                defaults: new { controller = "AppApi", action = "CheckWeb" }
            );
            // InitPing, and the data-source routes after it, carry no route values at all.
            // Anything these actions need must come from the query string or from a JSON body,
            // read by the single formatter set at the end of this method.
            config.Routes.MapHttpRoute(
               name: "initPing",
               routeTemplate: "initPing",
               defaults: new { controller = "AppApi", action = "InitPing" }
           );
            // The table puts no order on the setup endpoints. A client can call testDataSource
            // before initDataSource and the route still resolves, so any required sequence has to
            // be checked inside AppApiController.
            config.Routes.MapHttpRoute(
                name: "initDataSource",
                routeTemplate: "initDataSource",
                defaults: new { controller = "AppApi", action = "InitDataSource" }
            );
            // This is a one-segment literal path, so '/testDataSource' in any case reaches
            // AppApi.TestDataSource, and nothing in the path parameterises the test.
            config.Routes.MapHttpRoute(
                name: "testDataSource",
                routeTemplate: "testDataSource",
                defaults: new { controller = "AppApi", action = "TestDataSource" }
            );
            // For this and the AppApi entries that follow, the route name, the template and the
            // action share one spelling, so the public path is the method name itself. Because
            // matching ignores case, '/ismigratedata' also reaches IsMigrateData.
            config.Routes.MapHttpRoute(
              name: "IsMigrateData",
              routeTemplate: "IsMigrateData",
              defaults: new { controller = "AppApi", action = "IsMigrateData" }
          );
            // This is a single literal segment like its neighbours. A request to
            // '/GetMySqlConnIsFail/x' does not match here and falls through the rest of the table.
            config.Routes.MapHttpRoute(
             name: "GetMySqlConnIsFail",
             routeTemplate: "GetMySqlConnIsFail",
             defaults: new { controller = "AppApi", action = "GetMySqlConnIsFail" }
         );
            // ResetInit and ResetMigrateData are routed on their own. The table does not link them
            // to initPing or IsMigrateData, so each path reaches its action whatever state the
            // others left behind.
            config.Routes.MapHttpRoute(
               name: "ResetInit",
               routeTemplate: "ResetInit",
               defaults: new { controller = "AppApi", action = "ResetInit" }
           );
            // This is a one-segment path to AppApi.ResetMigrateData, with no route values, so it
            // does not name which data to reset.
            config.Routes.MapHttpRoute(
                 name: "ResetMigrateData",
                 routeTemplate: "ResetMigrateData",
                 defaults: new { controller = "AppApi", action = "ResetMigrateData" }
             );
            // BeginBackupTask and EndBackupTask are two independent routes, and routing does not
            // pair them. A Begin with no End, or two Begins in a row, reach the controller
            // unchanged, so any bracketing of a backup run has to be handled in AppApiController.
            config.Routes.MapHttpRoute(
                   name: "BeginBackupTask",
                   routeTemplate: "BeginBackupTask",
                   defaults: new { controller = "AppApi", action = "BeginBackupTask" }
               );
            // This is the closing half of the backup pair and has the same one-segment shape. It
            // carries no value tying it to a particular BeginBackupTask call.
            config.Routes.MapHttpRoute(
                  name: "EndBackupTask",
                  routeTemplate: "EndBackupTask",
                  defaults: new { controller = "AppApi", action = "EndBackupTask" }
              );
            // 新增备份目录下指定文件夹目录下文件的地址
            config.Routes.MapHttpRoute(
                 name: "MoveToBackupForDirectory",
                 routeTemplate: "MoveToBackupForDirectory",
                 defaults: new { controller = "AppApi", action = "MoveToBackupForDirectory" }
             );
            // setLicenseByInit and setlicense, further down, are different paths to different
            // actions. Since matching ignores case, the letters of the template, not its
            // capitalisation, are what tell them apart.
            config.Routes.MapHttpRoute(
                name: "setLicenseByInit",
                routeTemplate: "setLicenseByInit",
                defaults: new { controller = "AppApi", action = "SetLicenseByInit" }
            );
          
            // The template is lower-case while the action is Pascal-case (GetLicenseModel). This
            // works because the action comes from the defaults, not from the URL text.
            config.Routes.MapHttpRoute(
                name: "getlicensemodel",
                routeTemplate: "getlicensemodel",
                defaults: new { controller = "AppApi", action = "GetLicenseModel" }
            );
            // The path 'appinfo' names no verb, but the action is GetAppInfo. In Web API, a method
            // with no verb attribute whose name starts with Get answers GET, so the method name
            // rather than this path decides the verb.
            config.Routes.MapHttpRoute(
                  name: "appinfo",
                  routeTemplate: "appinfo",
                  defaults: new { controller = "AppApi", action = "GetAppInfo" }
            );
            // licenseraw and licenseinfo are separate one-segment paths to GetLicenseRaw and
            // GetLicenseInfo. Neither takes a key, so each action decides on its own which licence
            // data to return.
            config.Routes.MapHttpRoute(
                name: "licenseraw",
                routeTemplate: "licenseraw",
                defaults: new { controller = "AppApi", action = "GetLicenseRaw" }
            );
            // This is a one-segment path to AppApi.GetLicenseInfo; '/licenseinfo/1' has two
            // segments and does not match.
            config.Routes.MapHttpRoute(
                name: "licenseinfo",
                routeTemplate: "licenseinfo",
                defaults: new { controller = "AppApi", action = "GetLicenseInfo" }
            );
            // This differs from setLicenseByInit above only in its template letters. A request to
            // '/setlicense' reaches AppApi.SetLicense, and any licence payload has to come from
            // the query string or the JSON body.
            config.Routes.MapHttpRoute(
                name: "setlicense",
                routeTemplate: "setlicense",
                defaults: new { controller = "AppApi", action = "SetLicense" }
            );
            // The route name 'client_sync' and the template 'ClientSync' differ. Clients address
            // '/ClientSync' in any case, while 'client_sync' only identifies the route inside the
            // collection, for example when generating links.
            config.Routes.MapHttpRoute(
                name: "client_sync",
                routeTemplate: "ClientSync",
                defaults: new { controller = "AppApi", action = "ClientSync" }
                );
            // This is a one-segment path to AppApi.RefreshToken. The route passes no token value,
            // so anything the action needs arrives in headers, the query string or the body.
            config.Routes.MapHttpRoute(
                name: "refreshtoken",
                routeTemplate: "refreshtoken",
                defaults: new { controller = "AppApi", action = "RefreshToken" }
                );
            // 机构
            config.Routes.MapHttpRoute(
               name: "addinstitution",
                 routeTemplate: "addinstitution",
                 defaults: new { controller = "InstitutionAPI", action = "Add" }
             );
            // The InstitutionAPI routes resolve to a class named InstitutionAPIController. Web API
            // looks controllers up by name without regard to case, so 'InstitutionAPI' and
            // 'InstitutionApi' would find the same class.
            config.Routes.MapHttpRoute(
               name: "deleteinstitution",
                 routeTemplate: "deleteinstitution",
                 defaults: new { controller = "InstitutionAPI", action = "Delete" }
             );
            // update, delete and add institution take no route value. Which institution is meant
            // has to travel in the body or the query string, not in the path.
            config.Routes.MapHttpRoute(
               name: "updateinstitution",
                 routeTemplate: "updateinstitution",
                 defaults: new { controller = "InstitutionAPI", action = "Update" }
             );
            // queryinstitution has a single literal segment, so its filter criteria, if any,
            // arrive outside the path.
            config.Routes.MapHttpRoute(
               name: "queryinstitution",
                 routeTemplate: "queryinstitution",
                 defaults: new { controller = "InstitutionAPI", action = "Query" }
             );
            // '{userID}' becomes a route value named userID, and Web API binds it to an action
            // parameter of that name ignoring case, so a parameter called userId also receives it.
            // For example, '/queryinstitutionbyuserid/42' yields userID = "42", which is then
            // converted to the parameter's type.
            config.Routes.MapHttpRoute(
               name: "queryinstitutionbyuserid",
                 routeTemplate: "queryinstitutionbyuserid/{userID}",
                 defaults: new { controller = "InstitutionAPI", action = "QueryByUserId" }
             );
            // {institutionId} has no default, so the bare path '/queryinstitutionbyid' does not
            // match this route. Compare the exam routes below, which mark id as
            // RouteParameter.Optional.
            config.Routes.MapHttpRoute(
               name: "queryinstitutionbyid",
                 routeTemplate: "queryinstitutionbyid/{institutionId}",
                 defaults: new { controller = "InstitutionAPI", action = "QueryByInstitutionId" }
             );
            // This route and the next share the literal 'getbyIinstitutionid' but differ in
            // length. '/getbyIinstitutionid/7' has two segments and lands here on
            // GetByInstitutionId with id = "7". '/getbyIinstitutionid' alone has one segment,
            // skips this route and is taken by the next one.
            config.Routes.MapHttpRoute(
                name: "getbyIinstitutionid",
                routeTemplate: "getbyIinstitutionid/{id}",
                defaults: new { controller = "InstitutionAPI", action = "GetByInstitutionId" }
            );
            // This reuses the 'getbyIinstitutionid' literal with no placeholder. Since the route
            // above needs a second segment, the two never compete, and every one-segment request
            // to that path goes to PostByInstitutionId; its verb check happens on that method.
            config.Routes.MapHttpRoute(
                name: "postbyIinstitutionid",
                routeTemplate: "getbyIinstitutionid",
                defaults: new { controller = "InstitutionAPI", action = "PostByInstitutionId" }
            );
            //根据设备编码获取机构信息
            config.Routes.MapHttpRoute(
                name: "getInstitutionsByDeviceNumber",
                routeTemplate: "getInstitutionsByDeviceNumber/{deviceNumber}",
                defaults: new { controller = "InstitutionAPI", action = "GetInstitutionsByDeviceNumber" }
            );
            //获取指定用户不再上级机构//不分页
            // 用户与机构的绑定 (021 InstitutionUserServiceProxy)
            config.Routes.MapHttpRoute(
                name: "institutionuser_bind",
                routeTemplate: "institutionuser_bind/{institutionId}/{userId}",
                defaults: new { controller = "InstitutionAPI", action = "BindInstitutionUser" }
            );
            // The user–institution link routes carry their keys in the path.
            // '/institutionuser_getbyuserId/5' yields userId = "5". Leaving out the id gives no
            // match at all rather than a null argument.
            config.Routes.MapHttpRoute(
                name: "institutionuser_getbyuserId",
                routeTemplate: "institutionuser_getbyuserId/{userId}",
                defaults: new { controller = "InstitutionAPI", action = "GetInstitutionUsersByUserId" }
            );
            // This has one required placeholder. '/institutionuser_getbyinstitutionid/3' binds
            // institutionId = "3" and reaches GetInstitutionUsersByInstitutionId.
            config.Routes.MapHttpRoute(
                name: "institutionuser_getbyinstitutionid",
                routeTemplate: "institutionuser_getbyinstitutionid/{institutionId}",
                defaults: new { controller = "InstitutionAPI", action = "GetInstitutionUsersByInstitutionId" }
            );
            // Two placeholders are read by position:
            // '/institutionuser_getbyinstitutionidanduserId/3/9' gives institutionId = "3" and
            // userId = "9". Swapping the numbers in the URL swaps the values, because routing
            // looks only at position.
            config.Routes.MapHttpRoute(
                name: "institutionuser_getbyinstitutionidanduserId",
                routeTemplate: "institutionuser_getbyinstitutionidanduserId/{institutionId}/{userId}",
                defaults: new { controller = "InstitutionAPI", action = "GetInstitutionUsersByInstitutionIdAndUserId" }
            );
            // The placeholder is spelled userID. The receiving parameter must carry that name, in
            // any case, or the value from '/getUserInstitutionInfo/8' stays unbound.
            config.Routes.MapHttpRoute(
                name: "getUserInstitutionInfo",
                routeTemplate: "getUserInstitutionInfo/{userID}",
                defaults: new { controller = "InstitutionAPI", action = "GetUserInstitutionInfo" }
            );
            // 机构管理分页接口
            config.Routes.MapHttpRoute(
                name: "queryInstitutionPagination",
                routeTemplate: "queryInstitutionPagination",
                defaults: new { controller = "InstitutionAPI", action = "QueryInstitutionPagination" }
            );
            // 修改设备的机构信息
            config.Routes.MapHttpRoute(
               name: "updateInstitutionInfo",
                 routeTemplate: "updateInstitutionInfo",
                 defaults: new { controller = "InstitutionAPI", action = "UpdateInstitutionInfo" }
             );
            //获取指定机构码授权过的设备信息集合
            config.Routes.MapHttpRoute(
                name: "getLicDevices",
                routeTemplate: "getLicDevices",
                defaults: new { controller = "InstitutionAPI", action = "GetLicDevices" }
            );
            #region FileInfo
            // 编辑指定FileInfoId下的文件
            config.Routes.MapHttpRoute(
                name: "editInstitutionImage",
                routeTemplate: "editInstitutionImage",
                defaults: new { controller = "InstitutionAPI", action = "EditInstitutionImage" }
            );
            // 获取指定FileInfoId的文件详细信息
            config.Routes.MapHttpRoute(
                name: "getInstitutionImageById",
                routeTemplate: "getInstitutionImageById/{id}",
                defaults: new { controller = "InstitutionAPI", action = "GetInstitutionImageById" }
            );
            // 获取机构对应的Image图片附件
            config.Routes.MapHttpRoute(
                name: "getByInstitutionImageId",
                routeTemplate: "getByInstitutionImageId/{id}",
                defaults: new { controller = "InstitutionAPI", action = "GetByInstitutionImageId" }
            );
            // 获取指定Id附件文件内容的base64编码
            config.Routes.MapHttpRoute(
                name: "getImageStrById",
                routeTemplate: "getImageStrById/{id}",
                defaults: new { controller = "InstitutionAPI", action = "GetImageStrById" }
            );
            // 获取指定机构文件内容的base64编码
            config.Routes.MapHttpRoute(
                name: "getImageStrByInstitutionId",
                routeTemplate: "getImageStrByInstitutionId/{id}",
                defaults: new { controller = "InstitutionAPI", action = "GetImageStrByInstitutionId" }
            );
            // 上传机构图片
            config.Routes.MapHttpRoute(
                name: "addInstitutionImage",
                routeTemplate: "addInstitutionImage",
                defaults: new { controller = "InstitutionAPI", action = "AddInstitutionImage" }
            );
            #endregion
            // Because id is RouteParameter.Optional, '/exambyid' also matches. In that case no id
            // value is put into route data, so GetById's id parameter must cope with receiving
            // none. '/exambyid/abc' passes id = "abc".
            config.Routes.MapHttpRoute(
                name: "exambyid",
                routeTemplate: "exambyid/{id}",
                defaults: new { controller = "ExamApi", action = "GetById", id = RouteParameter.Optional }
            );
            // Unlike exambyid, this route has no placeholder, so a list of ids cannot come from
            // the path. It has to arrive in the query string or the JSON body.
            config.Routes.MapHttpRoute(
                name: "exambyids",
                routeTemplate: "exambyids",
                defaults: new { controller = "ExamApi", action = "GetByIds" }
            );
            // This is a single-segment path to ExamApi.CanPublishReport. Which exam is checked is
            // not part of the route.
            config.Routes.MapHttpRoute(
                name: "canpublishreport",
                routeTemplate: "canpublishreport",
                defaults: new { controller = "ExamApi", action = "CanPublishReport" }
            );
            // code is optional, so both '/exambypatientcode' and '/exambypatientcode/P01' match.
            // In the first case GetByPatientCode receives no route value for code.
            config.Routes.MapHttpRoute(
                name: "exambypatientcode",
                routeTemplate: "exambypatientcode/{code}",
                defaults: new { controller = "ExamApi", action = "GetByPatientCode", code = RouteParameter.Optional }
            );
            // {id} has no default here, so the second segment is required:
            // '/historicalexamsbypatient/12' matches with id = "12", while
            // '/historicalexamsbypatient' alone matches nothing in this table. The code entry in
            // defaults names no segment of this template and does not change which paths match.
            config.Routes.MapHttpRoute(
                        name: "historicalexamsbypatient",
                        routeTemplate: "historicalexamsbypatient/{id}",
                        defaults: new { controller = "ExamApi", action = "GetHistoricalExamsByPatient", code = RouteParameter.Optional }
                    );
            // As with exambyid, the optional id lets '/exambypatient' match on its own, and
            // GetByPatient then gets no id route value.
            config.Routes.MapHttpRoute(
                name: "exambypatient",
                routeTemplate: "exambypatient/{id}",
                defaults: new { controller = "ExamApi", action = "GetByPatient", id = RouteParameter.Optional }
            );
            // This has the same optional-id shape. '/examlastbypatient/5' passes id = "5" to
            // GetLastByPatient, and the bare path passes none.
            config.Routes.MapHttpRoute(
                name: "examlastbypatient",
                routeTemplate: "examlastbypatient/{id}",
                defaults: new { controller = "ExamApi", action = "GetLastByPatient", id = RouteParameter.Optional }
            );
            // This has the same optional-id shape. The id segment here is handed to GetByStudy
            // under the name id, so the action's parameter has to be called id.
            config.Routes.MapHttpRoute(
                name: "exambystudy",
                routeTemplate: "exambystudy/{id}",
                defaults: new { controller = "ExamApi", action = "GetByStudy", id = RouteParameter.Optional }
            );
            // examquery and the query routes after it are all single literal segments. Paging or
            // filter values are never route values here.
            config.Routes.MapHttpRoute(
                name: "examquery",
                routeTemplate: "examquery",
                defaults: new { controller = "ExamApi", action = "Query" }
            );
            // This is a one-segment path to QueryExamWithScollerValue. The template keeps that
            // spelling, so clients must send 'examquerywithscollervalue' exactly, apart from case.
            config.Routes.MapHttpRoute(
                name: "examquerywithscollervalue",
                routeTemplate: "examquerywithscollervalue",
                defaults: new { controller = "ExamApi", action = "QueryExamWithScollerValue" }
            );
            // The route name is 'examqgetnotpublishedcount' but the template is
            // 'examgetnotpublishedcount'. Clients use the template, and the name only keys the
            // route in the collection.
            config.Routes.MapHttpRoute(
                name: "examqgetnotpublishedcount",
                routeTemplate: "examgetnotpublishedcount",
                defaults: new { controller = "ExamApi", action = "GetNotPublishedCount" }
            );

            // This is a one-segment path to ExamApi.GetExamByPage. Page size and index are not in
            // the path, unlike querypatientswithpagination below.
            config.Routes.MapHttpRoute(
                name: "examquerygetExamByPage",
                routeTemplate: "examquerygetExamByPage",
                defaults: new { controller = "ExamApi", action = "GetExamByPage" }
            );
            // 使用V2相关接口 2021/12/20
            config.Routes.MapHttpRoute(
                name: "examquerywithscollervalueV2",
                routeTemplate: "examquerywithscollervalueV2",
                defaults: new { controller = "ExamApi", action = "QueryExamWithScollerValueV2" }
            );

            // The V2 paths add a suffix to the template, so the original and V2 versions of each
            // query exist side by side. A client picks one purely by URL, and neither route
            // forwards to the other.
            config.Routes.MapHttpRoute(
                name: "examquerygetExamByPageV2",
                routeTemplate: "examquerygetExamByPageV2",
                defaults: new { controller = "ExamApi", action = "GetExamByPageV2" }
            );

            // This is a single literal segment to ExamApi.Search. Its search terms come from
            // outside the path.
            config.Routes.MapHttpRoute(
                name: "searchexam",
                routeTemplate: "searchexam",
                defaults: new { controller = "ExamApi", action = "Search" }
            );
            // The file name travels as one path segment. A name containing '/' would split into an
            // extra segment and miss this route, so only names without slashes reach
            // UploadExamFile.
            config.Routes.MapHttpRoute(
                name: "uploadexamfile",
                routeTemplate: "uploadexamfile/{filename}",
                defaults: new { controller = "ExamApi", action = "UploadExamFile" }
            );
            // There is no placeholder, so a chunk's position or owning file is not a route value
            // and has to reach UploadFibxChunk some other way.
            config.Routes.MapHttpRoute(
                name: "uploadfibxchunk",
                routeTemplate: "uploadfibxchunk",
                defaults: new { controller = "ExamApi", action = "UploadFibxChunk" }
            );

            // velmetecexampatientties and boxexamnotification are plain one-segment paths into
            // ExamApi, with their data carried outside the route.
            config.Routes.MapHttpRoute(
                name: "velmetecexampatientties",
                routeTemplate: "velmetecexampatientties",
                defaults: new { controller = "ExamApi", action = "VelmeTecExamPatientTies" }
            );
            // This is a one-segment path to BoxExamNotification. A notification payload would be
            // read through the JSON formatter configured below.
            config.Routes.MapHttpRoute(
               name: "boxexamnotification",
               routeTemplate: "boxexamnotification",
               defaults: new { controller = "ExamApi", action = "BoxExamNotification" }
           );


            // This is a single literal segment to ExamApi.FussyQuery. The template keeps that
            // spelling, so clients send 'fussyquery' as written.
            config.Routes.MapHttpRoute(
                name: "fussyquery",
                routeTemplate: "fussyquery",
                defaults: new { controller = "ExamApi", action = "FussyQuery" }
            );
            // The placeholder is named sn, so the action parameter receiving the device value must
            // also be called sn, in any case. Renaming only one side leaves it unbound.
            // '/exambydevicce/A1' yields sn = "A1".
            config.Routes.MapHttpRoute(
                name: "exambydevicce",
                routeTemplate: "exambydevicce/{sn}",
                defaults: new { controller = "ExamApi", action = "GetByDevice" }
            );
            // allexams has no paging in its path and passes no route values to GetAll.
            config.Routes.MapHttpRoute(
                name: "allexams",
                routeTemplate: "allexams",
                defaults: new { controller = "ExamApi", action = "GetAll" }
            );
            // Both placeholders are required and read in order: '/assign/E9/P4' gives examuid =
            // "E9" and patientid = "P4" for AssignPatient. A path with only one of them does not
            // match.
            config.Routes.MapHttpRoute(
                name: "assign",
                routeTemplate: "assign/{examuid}/{patientid}",
                defaults: new { controller = "ExamApi", action = "AssignPatient" }
            );
            // This is a one-segment path to ExamApi.Create. The exam to create arrives as a JSON
            // body, if the action reads one.
            config.Routes.MapHttpRoute(
                name: "createexam",
                routeTemplate: "createexam",
                defaults: new { controller = "ExamApi", action = "Create" }
            );
            // deleteexam needs its {id} segment, since there is no default. deleteexammodel below
            // takes no segment, so those two paths never overlap.
            config.Routes.MapHttpRoute(
                name: "deleteexam",
                routeTemplate: "deleteexam/{id}",
                defaults: new { controller = "ExamApi", action = "Delete" }
            );
            // This is a one-segment path to DeleteModel, so what is deleted is described outside
            // the path.
            config.Routes.MapHttpRoute(
                name: "deleteexammodel",
                routeTemplate: "deleteexammodel",
                defaults: new { controller = "ExamApi", action = "DeleteModel" }
            );
            // updateexam, updatequery and updatecomment are three separate literal paths. None
            // carries an id, so the target exam has to be identified outside the route.
            config.Routes.MapHttpRoute(
                name: "updateexam",
                routeTemplate: "updateexam",
                defaults: new { controller = "ExamApi", action = "Update" }
            );
            // This is a one-segment path to ExamApi.UpdateQuery. It is distinct from
            // updatePatientQuery, which goes to PatientApi.
            config.Routes.MapHttpRoute(
                name: "updatequery",
                routeTemplate: "updatequery",
                defaults: new { controller = "ExamApi", action = "UpdateQuery" }
            );
            // This is a one-segment path to UpdateComment, with no route values.
            config.Routes.MapHttpRoute(
                name: "updatecomment",
                routeTemplate: "updatecomment",
                defaults: new { controller = "ExamApi", action = "UpdateComment" }
            );
            // loaddeleteddata takes no arguments in its path. revokedeletestate below needs the
            // exam's uid as its second segment.
            config.Routes.MapHttpRoute(
                name: "loaddeleteddata",
                routeTemplate: "loaddeleteddata",
                defaults: new { controller = "ExamApi", action = "LoadDeletedData" }
            );
            // '/revokedeletestate/E9' binds examUid = "E9". Without that segment the path does not
            // match this route.
            config.Routes.MapHttpRoute(
                name: "revokedeletestate",
                routeTemplate: "revokedeletestate/{examUid}",
                defaults: new { controller = "ExamApi", action = "RevokeDeleteState" }
            );

            //根据patientid查询patient信息
            config.Routes.MapHttpRoute(
                name: "patientbyid",
                routeTemplate: "patientbyid/{id}",
                defaults: new { controller = "PatientApi", action = "GetById", id = RouteParameter.Optional }
            );
            //根据patientCode查询同一编号下检查数量
            config.Routes.MapHttpRoute(
                name: "getpatientexamcount",
                routeTemplate: "getpatientexamcount/{code}",
                defaults: new { controller = "PatientApi", action = "GetPatientExamCount" }
            );
            //根据多个患者id返回患者信息列表
            config.Routes.MapHttpRoute(
                name: "patientbyids",
                routeTemplate: "patientbyids",
                defaults: new { controller = "PatientApi", action = "GetByIds" }
            );
            //根据PatientCode查询patient信息
            config.Routes.MapHttpRoute(
                name: "patientbycode",
                routeTemplate: "patientbycode/{code}",
                defaults: new { controller = "PatientApi", action = "GetByCode", code = RouteParameter.Optional }
            );

            // This is a single literal segment to PatientApi.Query, separate from examquery, which
            // goes to ExamApi.
            config.Routes.MapHttpRoute(
                name: "patientquery",
                routeTemplate: "patientquery",
                defaults: new { controller = "PatientApi", action = "Query" }
            );

            // Both paging values are required segments, in this order:
            // '/querypatientswithpagination/20/1' gives pageSize = "20" and pageIndex = "1".
            // Reversing them in the URL reverses them in the action.
            config.Routes.MapHttpRoute(
                name: "querypatientswithpagination",
                routeTemplate: "querypatientswithpagination/{pageSize}/{pageIndex}",
                defaults: new { controller = "PatientApi", action = "QueryPatientsWithPagination" }
            );
            // deletepatientbyid and deletepatient, further down, both take one {id} segment but
            // route to different actions, DeleteById and Delete. The literal first segment alone
            // decides which one runs.
            config.Routes.MapHttpRoute(
                name: "deletepatientbyid",
                routeTemplate: "deletepatientbyid/{id}",
                defaults: new { controller = "PatientApi", action = "DeleteById" }
            );
            // This is a one-segment path to PatientApi.GetAll, with no paging values in the route.
            config.Routes.MapHttpRoute(
                name: "allpatients",
                routeTemplate: "allpatients",
                defaults: new { controller = "PatientApi", action = "GetAll" }
            );

            // updatepatient and updatePatientQuery are different literals, and matching ignores
            // case, so it is the extra letters that separate them, not the capital Q.
            config.Routes.MapHttpRoute(
                  name: "updatepatient",
                  routeTemplate: "updatepatient",
                  defaults: new { controller = "PatientApi", action = "Update" }
              );
            // This is a one-segment path to PatientApi.UpdatePatientQuery; whatever is updated is
            // not in the path.
            config.Routes.MapHttpRoute(
                  name: "updatePatientQuery",
                  routeTemplate: "updatePatientQuery",
                  defaults: new { controller = "PatientApi", action = "UpdatePatientQuery" }
              );
            
            // This needs its {id} segment; '/deletepatient' alone does not match.
            config.Routes.MapHttpRoute(
                name: "deletepatient",
                routeTemplate: "deletepatient/{id}",
                defaults: new { controller = "PatientApi", action = "Delete" }
            );
            // This is a one-segment path to PatientApi.Create. The patient data is not carried in
            // the route.
            config.Routes.MapHttpRoute(
                name: "createpatient",
                routeTemplate: "createpatient",
                defaults: new { controller = "PatientApi", action = "Create" }
            );
            // 医学指标计算器专用和新增可不填姓名和编号限制v1.11
            config.Routes.MapHttpRoute(
                name: "createScoreMedicalIndexValue",
                routeTemplate: "createScoreMedicalIndexValue",
                defaults: new { controller = "PatientApi", action = "CreateScoreMedicalIndexValue" }
            );
            // 医学指标计算器专用
            config.Routes.MapHttpRoute(
                name: "getIndexIllustrateList",
                routeTemplate: "getIndexIllustrateList",
                defaults: new { controller = "PatientApi", action = "GetIndexIllustrateList" }
            );
            // 医学指标计算器专用
            config.Routes.MapHttpRoute(
                name: "getMedicalIndexValueList",
                routeTemplate: "getMedicalIndexValueList/{illustrateID}/{patientID}",
                defaults: new { controller = "PatientApi", action = "GetMedicalIndexValueList" }
            );
            // 计算器： 获取最新一条计算结果
            config.Routes.MapHttpRoute(
                name: "scoreCaculatorNewest",
                routeTemplate: "scoreCaculatorNewest",
                defaults: new { controller = "PatientApi", action = "ScoreCaculatorNewest" }
            );
            // 获取检查的肝纤维化分期（评分）
            config.Routes.MapHttpRoute(
                name: "getPatientScore",
                routeTemplate: "getPatientScore/{patientID}/{examUID}",
                defaults: new { controller = "PatientApi", action = "GetPatientScore" }
            );
            // 计算器： 获取计算器上次计算结果
            config.Routes.MapHttpRoute(
                name: "getScoreCaculatorRecord",
                routeTemplate: "getScoreCaculatorRecord/{recordId}",
                defaults: new { controller = "PatientApi", action = "GetScoreCaculatorRecord" }
            );
            // 计算器： 获取评分说明
            config.Routes.MapHttpRoute(
                name: "getScoreIllustrateList",
                routeTemplate: "getScoreIllustrateList",
                defaults: new { controller = "PatientApi", action = "GetScoreIllustrateList" }
            );

            // 更新医学指标
            config.Routes.MapHttpRoute(
                name: "updateMedicalIndexValue",
                routeTemplate: "updateMedicalIndexValue",
                defaults: new { controller = "PatientApi", action = "UpdateMedicalIndexValue" }
            );
            // 删除医学指标
            config.Routes.MapHttpRoute(
                name: "deleteMedicalIndexValue",
                routeTemplate: "deleteMedicalIndexValue/{id}",
                defaults: new { controller = "PatientApi", action = "DeleteMedicalIndexValue" }
            );
            // 医学指标计算器专用接口
            config.Routes.MapHttpRoute(
                name: "deleteScoreData",
                routeTemplate: "deleteScoreData/{recordId}",
                defaults: new { controller = "PatientApi", action = "DeleteScoreData" }
            );
            // 医学指标计算器专用接口
            config.Routes.MapHttpRoute(
                name: "updateScoreData",
                routeTemplate: "updateScoreData",
                defaults: new { controller = "PatientApi", action = "UpdateScoreData" }
            );
            // 医学指标计算器专用接口
            config.Routes.MapHttpRoute(
                name: "getMedicTypeByScoreType",
                routeTemplate: "getMedicTypeByScoreType",
                defaults: new { controller = "PatientApi", action = "GetMedicTypeByScoreType" }
            );
            // 医学指标计算器专用接口
            config.Routes.MapHttpRoute(
                name: "getScoreCaculatorDataByRecordID",
                routeTemplate: "getScoreCaculatorDataByRecordID/{recordID}",
                defaults: new { controller = "PatientApi", action = "GetScoreCaculatorDataByRecordID" }
            );
            // 医学指标计算器专用接口
            config.Routes.MapHttpRoute(
                name: "getScoreParameter",
                routeTemplate: "getScoreParameter/{patientId}",
                defaults: new { controller = "PatientApi", action = "GetScoreParameter" }
            );
            //医学指标计算器-上传患者死亡信息
            config.Routes.MapHttpRoute(
                name: "velmetecpatientdata",
                routeTemplate: "velmetecpatientdata",
                defaults: new { controller = "PatientApi", action = "VelmeTecPatientData" }
            );

            //验证数据库是否存在该病人
            config.Routes.MapHttpRoute(
                 name: "checkpatient",
                 routeTemplate: "checkpatient",
                 defaults: new { controller = "PatientApi", action = "CheckPatient" }
             );

            // From here on, many templates start with 'api/', which is simply a literal first
            // segment. '/configall' without the prefix does not match.
            config.Routes.MapHttpRoute(
                name: "configall",
                routeTemplate: "api/configall",
                defaults: new { controller = "ConfigurationApi", action = "GetAll" }
            );
            // This three-segment route catches any 'api/config/x'. For example,
            // '/api/config/setint' has three segments, so it matches here with key = "setint" and
            // reaches Get. The setter routes below all need a fourth segment.
            config.Routes.MapHttpRoute(
                name: "configget",
                routeTemplate: "api/config/{key}",
                defaults: new { controller = "ConfigurationApi", action = "Get" }
            );
            // 'api/info/share' is a fixed three-segment path. Its last literal is not 'config', so
            // it never collides with the config routes.
            config.Routes.MapHttpRoute(
             name: "configgetshareinfo",
             routeTemplate: "api/info/share",
             defaults: new { controller = "ConfigurationApi", action = "GetShareFolderInfomation" }
         );
            // This setter names its placeholder id, while the typed setters below use key, so
            // Set's parameter must be called id. '/api/config/set/7' gives id = "7".
            config.Routes.MapHttpRoute(
                name: "configset",
                routeTemplate: "api/config/set/{id}",
                defaults: new { controller = "ConfigurationApi", action = "Set" }
            );
            // The typed setters differ only in their third literal. '/api/config/setstring/Name'
            // reaches SetString with key = "Name"; the value to store is not part of the path.
            config.Routes.MapHttpRoute(
                name: "configsetstring",
                routeTemplate: "api/config/setstring/{key}",
                defaults: new { controller = "ConfigurationApi", action = "SetString" }
            );
            // This is the same shape as setstring. '/api/config/setint/Port' binds key = "Port"
            // for SetInt, and the value has to come from outside the route.
            config.Routes.MapHttpRoute(
                name: "configsetint",
                routeTemplate: "api/config/setint/{key}",
                defaults: new { controller = "ConfigurationApi", action = "SetInt" }
            );
            // This is the same shape again. Only the literal 'setbool' separates this route from
            // its siblings.
            config.Routes.MapHttpRoute(
                name: "configsetbool",
                routeTemplate: "api/config/setbool/{key}",
                defaults: new { controller = "ConfigurationApi", action = "SetBool" }
            );
            // The route name uses 'setDouble' but the template is lower-case 'setdouble'. Clients
            // use the template, and since matching ignores case, either spelling of the path
            // works.
            config.Routes.MapHttpRoute(
                name: "configsetDouble",
                routeTemplate: "api/config/setdouble/{key}",
                defaults: new { controller = "ConfigurationApi", action = "SetDouble" }
            );

            // '/api/config/GetConfigParamValue/Mode' has four segments, so it skips configget. Its
            // third literal is not set, setstring, setint, setbool or setdouble, so it lands here
            // with paramkey = "Mode".
            config.Routes.MapHttpRoute(
               name: "GetConfigParamValue",
               routeTemplate: "api/config/GetConfigParamValue/{paramkey}",
               defaults: new { controller = "ConfigurationApi", action = "GetConfigParamValue" }
           );

            // The action is Post. Under Web API naming rules, a method named Post with no verb
            // attribute answers only POST, so a GET to '/api/qr/1' matches this route but finds no
            // action.
            config.Routes.MapHttpRoute(
                name: "qr",
                routeTemplate: "api/qr/{id}",
                defaults: new { controller = "QRCodeApi", action = "Post" }
            );

            // '/api/echo/1/abc/xyz' gives version = "1", content = "abc" and iv = "xyz".
            // '/api/echo/1/abc' also matches because iv is optional, and iv then has no route
            // value. Dropping content as well leaves too few segments to match.
            config.Routes.MapHttpRoute(
                name: "echoParameter",
                routeTemplate: "api/echo/{version}/{content}/{iv}",
                defaults: new { controller = "EchoParameter", action = "Get", iv = RouteParameter.Optional }
            );
            // The single segment 'check' is separate from 'check/web' above, so both coexist.
            config.Routes.MapHttpRoute(
                name: "check",
                routeTemplate: "check",
                defaults: new { controller = "EchoParameter", action = "Check" }
            );

            // Middle layer support for desktop client
            config.Routes.MapHttpRoute(
                name: "examstatistics",
                routeTemplate: "report/statistics/exam",
                defaults: new { controller = "ReportingApi", action = "GetExamStatisticsReport" }
            );
            // The statistics routes share the 'report/statistics' prefix and differ only in their
            // last literal: exam, stiffness or cap.
            config.Routes.MapHttpRoute(
                name: "stiffnessstatistics",
                routeTemplate: "report/statistics/stiffness",
                defaults: new { controller = "ReportingApi", action = "GetStiffnessStatisticsReport" }
            );
            // This is a three-segment literal path to GetCapStatisticsReport, with no route
            // values.
            config.Routes.MapHttpRoute(
                name: "capstatistics",
                routeTemplate: "report/statistics/cap",
                defaults: new { controller = "ReportingApi", action = "GetCapStatisticsReport" }
            );
            // The template is spelled 'getrepotIndications' while the action is
            // GetReportIndicationsInfo. Clients must send the template spelling, and the action
            // name never appears in the URL.
            config.Routes.MapHttpRoute(
                name: "getrepotIndications",
                routeTemplate: "report/getrepotIndications",
                defaults: new { controller = "ReportingApi", action = "GetReportIndicationsInfo" }
            );
            // This is a two-segment path under 'report/' to SaveReportIndicationsInfo. The data
            // being saved is not part of the route.
            config.Routes.MapHttpRoute(
                name: "savereportindications",
                routeTemplate: "report/savereportindications",
                defaults: new { controller = "ReportingApi", action = "SaveReportIndicationsInfo" }
            );
            // This is a separate literal from savereportindications. The image route differs only
            // by its 'image' suffix, so each path reaches its own action.
            config.Routes.MapHttpRoute(
                name: "savereportindicationsimage",
                routeTemplate: "report/savereportindicationsimage",
                defaults: new { controller = "ReportingApi", action = "SaveReportIndicationsImage" }
            );

            // {examId} is required. '/report/GetReportElasticImageSingle/33' binds examId = "33",
            // and the bare path does not match.
            config.Routes.MapHttpRoute(
                name: "GetReportElasticImageSingle",
                routeTemplate: "report/GetReportElasticImageSingle/{examId}",
                defaults: new { controller = "ReportingApi", action = "GetReportElasticImageSingle" }
            );
            // The setter has no placeholder, unlike its getter above, so the exam it targets
            // travels outside the path.
            config.Routes.MapHttpRoute(
                name: "SetReportElasticImageSingle",
                routeTemplate: "report/SetReportElasticImageSingle",
                defaults: new { controller = "ReportingApi", action = "SetReportElasticImageSingle" }
            );

            // The Login routes all live under 'api/Login/'. Each ends in a distinct literal, so
            // the third segment alone picks the LoginController action.
            config.Routes.MapHttpRoute(
                name: "Login_SignInDesktop",
                routeTemplate: "api/Login/SignInDesktop",
                defaults: new { controller = "Login", action = "SignInDesktop" }
            );

            // This is a three-segment literal path to Login.SignIn, separate from the desktop
            // variant above.
            config.Routes.MapHttpRoute(
                name: "Login_SignIn",
                routeTemplate: "api/Login/SignIn",
                defaults: new { controller = "Login", action = "SignIn" }
            );

            // The path ends in 'AdminSignIn' but the action is AdminSignInDesktop. Clients use the
            // path, and the action name is fixed by the defaults.
            config.Routes.MapHttpRoute(
                name: "Login_AdminSignIn",
                routeTemplate: "api/Login/AdminSignIn",
                defaults: new { controller = "Login", action = "AdminSignInDesktop" }
            );

            // This is a literal path to Login.GetLoginUser, with no user id in the route.
            config.Routes.MapHttpRoute(
                name: "Login_GetLoginUser",
                routeTemplate: "api/Login/GetLoginUser",
                defaults: new { controller = "Login", action = "GetLoginUser" }
            );

            // The route name carries no 'Login_' prefix, but the path still sits under
            // 'api/Login/' and reaches LoginController.
            config.Routes.MapHttpRoute(
                name: "GetCurrentDBType",
                routeTemplate: "api/Login/GetCurrentDBType",
                defaults: new { controller = "Login", action = "GetCurrentDBType" }
            );
            // ResetPassword and ResetPasswordDesktop are separate literals under 'api/Login/', so
            // each path reaches its own action.
            config.Routes.MapHttpRoute(
                name: "Login_ResetPassword",
                routeTemplate: "api/Login/ResetPassword",
                defaults: new { controller = "Login", action = "ResetPassword" }
            );
            // This is the desktop variant of the reset route. Only the 'Desktop' suffix in the
            // third segment separates it from the one above.
            config.Routes.MapHttpRoute(
                name: "Login_ResetPasswordDesktop",
                routeTemplate: "api/Login/ResetPasswordDesktop",
                defaults: new { controller = "Login", action = "ResetPasswordDesktop" }
            );
            // This is a literal path to Login.SignOut, with no route values.
            config.Routes.MapHttpRoute(
                name: "Login_SignOut",
                routeTemplate: "api/Login/SignOut",
                defaults: new { controller = "Login", action = "SignOut" }
            );
            // The RoleManager routes use fixed action words as the last segment. None carries an
            // id, so role identifiers for Edit or Remove arrive outside the path.
            config.Routes.MapHttpRoute(
                name: "RoleManager_GetPage",
                routeTemplate: "api/RoleManager/GetPage",
                defaults: new { controller = "RoleManager", action = "GetPage" }
            );
            // This is a three-segment literal path to RoleManager.GetAll, separate from GetPage
            // above.
            config.Routes.MapHttpRoute(
                name: "RoleManager_GetAll",
                routeTemplate: "api/RoleManager/GetAll",
                defaults: new { controller = "RoleManager", action = "GetAll" }
            );

            // This is a literal path to RoleManager.Add. The new role's data is not part of the
            // route.
            config.Routes.MapHttpRoute(
                name: "RoleManager_Add",
                routeTemplate: "api/RoleManager/Add",
                defaults: new { controller = "RoleManager", action = "Add" }
            );

            // This is a literal path to RoleManager.Edit, with no role id in the path.
            config.Routes.MapHttpRoute(
                name: "RoleManager_Edit",
                routeTemplate: "api/RoleManager/Edit",
                defaults: new { controller = "RoleManager", action = "Edit" }
            );
            // This is a literal path to RoleManager.Remove, with no role id in the path.
            config.Routes.MapHttpRoute(
                name: "RoleManager_Remove",
                routeTemplate: "api/RoleManager/Remove",
                defaults: new { controller = "RoleManager", action = "Remove" }
            );

            // This is a literal path to UserManager.GetAll. It is distinct from GetAllAccount
            // below by its last segment.
            config.Routes.MapHttpRoute(
                name: "UserManager_GetAll",
                routeTemplate: "api/UserManager/GetAll",
                defaults: new { controller = "UserManager", action = "GetAll" }
            );

            // '/api/UserManager/GetUserByID/5' binds id = "5". Without the fourth segment the path
            // does not match.
            config.Routes.MapHttpRoute(
                name: "UserManager_GetUserByID",
                routeTemplate: "api/UserManager/GetUserByID/{id}",
                defaults: new { controller = "UserManager", action = "GetUserByID" }
            );
            // This is a literal path to UserManager.GetPage; paging values are not in the route.
            config.Routes.MapHttpRoute(
                name: "UserManager_GetPage",
                routeTemplate: "api/UserManager/GetPage",
                defaults: new { controller = "UserManager", action = "GetPage" }
            );
            // Add and AddTempUser differ only in their last literal, and each reaches its own
            // UserManager action.
            config.Routes.MapHttpRoute(
                name: "UserManager_Add",
                routeTemplate: "api/UserManager/Add",
                defaults: new { controller = "UserManager", action = "Add" }
            );
            // This is a literal path to UserManager.AddTempUser, with no route values.
            config.Routes.MapHttpRoute(
                name: "UserManager_AddTempUser",
                routeTemplate: "api/UserManager/AddTempUser",
                defaults: new { controller = "UserManager", action = "AddTempUser" }
            );
            // This is a literal path to UpdateBindDefaultUser; which user is bound is not carried
            // in the route.
            config.Routes.MapHttpRoute(
                name: "UserManager_UpdateBindDefaultUser",
                routeTemplate: "api/UserManager/UpdateBindDefaultUser",
                defaults: new { controller = "UserManager", action = "UpdateBindDefaultUser" }
            );
            // This is a literal path to UserManager.Edit, with no user id in the path.
            config.Routes.MapHttpRoute(
                name: "UserManager_Edit",
                routeTemplate: "api/UserManager/Edit",
                defaults: new { controller = "UserManager", action = "Edit" }
            );
            // This is a literal path to UserManager.Remove, with no user id in the path.
            config.Routes.MapHttpRoute(
                name: "UserManager_Remove",
                routeTemplate: "api/UserManager/Remove",
                defaults: new { controller = "UserManager", action = "Remove" }
            );

            // This shares its last literal with Login's ResetPassword. The 'api/UserManager/'
            // prefix sends it to UserManagerController instead.
            config.Routes.MapHttpRoute(
                name: "UserManager_ResetPassword",
                routeTemplate: "api/UserManager/ResetPassword",
                defaults: new { controller = "UserManager", action = "ResetPassword" }
            );
            // This is a literal path to UserManager.GetCheckUser, with no route values.
            config.Routes.MapHttpRoute(
                name: "UserManager_GetCheckUser",
                routeTemplate: "api/UserManager/GetCheckUser",
                defaults: new { controller = "UserManager", action = "GetCheckUser" }
            );
            // The account value is one path segment, so an account containing '/' would add a
            // segment and miss this route. '/api/UserManager/GetUserByAccount/amy' binds account =
            // "amy".
            config.Routes.MapHttpRoute(
                name: "UserManager_GetUserByAccount",
                routeTemplate: "api/UserManager/GetUserByAccount/{account}",
                defaults: new { controller = "UserManager", action = "GetUserByAccount" }
            );

            // {roleCode} is required. The role code travels as one segment and binds to a
            // parameter named roleCode.
            config.Routes.MapHttpRoute(
                name: "UserManager_GetDefaultUserByRoleCode",
                routeTemplate: "api/UserManager/GetDefaultUserByRoleCode/{roleCode}",
                defaults: new { controller = "UserManager", action = "GetDefaultUserByRoleCode" }
            );
            // This is the same account-in-path shape as GetUserByAccount, sent to
            // ExistUserByAccount.
            config.Routes.MapHttpRoute(
                name: "UserManager_ExistUserByAccount",
                routeTemplate: "api/UserManager/ExistUserByAccount/{account}",
                defaults: new { controller = "UserManager", action = "ExistUserByAccount" }
            );
            // This takes no segment after its literal and returns through GetAllAccount.
            config.Routes.MapHttpRoute(
                name: "UserManager_GetAllAccount",
                routeTemplate: "api/UserManager/GetAllAccount",
                defaults: new { controller = "UserManager", action = "GetAllAccount" }
            );
            // 获取所有后端保有设备编码
            config.Routes.MapHttpRoute(
                name: "UserManager_Ping",
                routeTemplate: "api/UserManager/Ping",
                defaults: new { controller = "UserManager", action = "Ping" }
            );

            // The report publish and recall routes share the 'api/report/' prefix and differ only
            // in their last literal, each mapped to its own ReportApi action.
            config.Routes.MapHttpRoute(
                name: "Report_PublishReport",
                routeTemplate: "api/report/publish",
                defaults: new { controller = "ReportApi", action = "PublishReport" }
            );
            // 计算器报告单独开放一个发布接口
            config.Routes.MapHttpRoute(
                name: "Report_PublishScoreReport",
                routeTemplate: "api/report/publishScore",
                defaults: new { controller = "ReportApi", action = "PublishScoreReport" }
            );
            // fibrosis报告单独开放一个发布接口
            config.Routes.MapHttpRoute(
                name: "Report_PublishFSScoreReport",
                routeTemplate: "api/report/publishFSScore",
                defaults: new { controller = "ReportApi", action = "PublishFSScoreReport" }
            );
            // 计算器上传 v1.11
            config.Routes.MapHttpRoute(
                name: "Report_RecallScoreReport",
                routeTemplate: "api/report/recallScore",
                defaults: new { controller = "ReportApi", action = "RecallScoreReport" }
            );
            // This is a literal path to ReportApi.RecallReport. It is separate from recallScore
            // above by its last segment.
            config.Routes.MapHttpRoute(
                name: "Report_RecallReport",
                routeTemplate: "api/report/recall",
                defaults: new { controller = "ReportApi", action = "RecallReport" }
            );
            // 'api/report' has two segments, while the publish and recall paths have three, so
            // '/api/report' reaches only GetReport.
            config.Routes.MapHttpRoute(
               name: "Report_GetReport",
               routeTemplate: "api/report",
               defaults: new { controller = "ReportApi", action = "GetReport" }
            );
            // 'reportUs' is a different literal from 'report', so '/api/reportUs' reaches
            // GetReportUs and never GetReport.
            config.Routes.MapHttpRoute(
               name: "Report_GetReportUs",
               routeTemplate: "api/reportUs",
               defaults: new { controller = "ReportApi", action = "GetReportUs" }
            );
            // This sits directly under 'api/' rather than 'api/report/', so clients call
            // '/api/GetReportRenderData'.
            config.Routes.MapHttpRoute(
             name: "GetReportRenderData",
             routeTemplate: "api/GetReportRenderData",
             defaults: new { controller = "ReportApi", action = "GetReportRenderData" }
          );
            // 获取计算器/指标值/指标评分数据
            config.Routes.MapHttpRoute(
                name: "Report_GetReportScores",
                routeTemplate: "api/report/GetReportScores",
                defaults: new { controller = "ReportApi", action = "GetReportScores" }
            );
            // This is a literal path to ReportApi.GetReportUnion, with no route values.
            config.Routes.MapHttpRoute(
                name: "Report_GetReportUnion",
                routeTemplate: "api/report/GetReportUnion",
                defaults: new { controller = "ReportApi", action = "GetReportUnion" }
            );
        

            // The deviceProperty routes put their keys in path segments. Add and Update carry
            // none, so their payloads come through the JSON formatter.
            config.Routes.MapHttpRoute(
                name: "DeviceProperty_Add",
                routeTemplate: "api/deviceProperty/add",
                defaults: new { controller = "DeviceProperty", action = "Add" }
            );
            // This is a literal path to DeviceProperty.Update; what is updated is not in the
            // route.
            config.Routes.MapHttpRoute(
                name: "DeviceProperty_Update",
                routeTemplate: "api/deviceProperty/update",
                defaults: new { controller = "DeviceProperty", action = "Update" }
            );
            // {id} is required. '/api/deviceProperty/getbyid/4' binds id = "4".
            config.Routes.MapHttpRoute(
                name: "DeviceProperty_GetById",
                routeTemplate: "api/deviceProperty/getbyid/{id}",
                defaults: new { controller = "DeviceProperty", action = "GetById" }
            );
            // This is a literal path to GetDeviceProperties, with no route values.
            config.Routes.MapHttpRoute(
                name: "DeviceProperty_GetDeviceProperties",
                routeTemplate: "api/deviceProperty/getdeviceproperties",
                defaults: new { controller = "DeviceProperty", action = "GetDeviceProperties" }
            );
            // '/api/deviceProperty/getbyproperty/color' binds property = "color". Without the
            // segment the path does not match.
            config.Routes.MapHttpRoute(
                name: "DeviceProperty_GetByProperty",
                routeTemplate: "api/deviceProperty/getbyproperty/{property}",
                defaults: new { controller = "DeviceProperty", action = "GetByProperty" }
            );
            // {values} is a single segment, so several values must be packed into it without '/'.
            // A slash would make five segments and miss this route.
            config.Routes.MapHttpRoute(
                name: "DeviceProperty_GetDevicesByValues",
                routeTemplate: "api/deviceProperty/getdevicesbyvalues/{property}/{values}",
                defaults: new { controller = "DeviceProperty", action = "GetDevicesByValues" }
            );
            // The two placeholders are read by position:
            // '/api/deviceProperty/getbydeviceandproperty/D1/color' gives device = "D1" and
            // property = "color".
            config.Routes.MapHttpRoute(
                name: "DeviceProperty_GetByDeviceAndProperty",
                routeTemplate: "api/deviceProperty/getbydeviceandproperty/{device}/{property}",
                defaults: new { controller = "DeviceProperty", action = "GetByDeviceAndProperty" }
            );
            // The literal here is 'action_getvaluesbydeviceandproperty'. That differs from the
            // route above, so the two paths reach separate actions even with the same
            // placeholders.
            config.Routes.MapHttpRoute(
                name: "DeviceProperty_GetValuesByDeviceAndProperty",
                routeTemplate: "api/deviceProperty/action_getvaluesbydeviceandproperty/{device}/{property}",
                defaults: new { controller = "DeviceProperty", action = "GetValuesByDeviceAndProperty" }
            );
            // The first placeholder is plural, devices. The parameter receiving it must be named
            // devices, and several devices still have to fit in one segment.
            config.Routes.MapHttpRoute(
                name: "DeviceProperty_deletebydeviceandproperty",
                routeTemplate: "api/deviceProperty/deletebydeviceandproperty/{devices}/{property}",
                defaults: new { controller = "DeviceProperty", action = "DeleteByDeviceAndProperty" }
            );
            // {devices} is required. The action gets the whole segment as one string.
            config.Routes.MapHttpRoute(
                name: "DeviceProperty_GetIssToAndInstitutionIDByDeviceNumber",
                routeTemplate: "api/deviceProperty/GetIssToAndInstitutionIDByDeviceNumber/{devices}",
                defaults: new { controller = "DeviceProperty", action = "GetIssToAndInstitutionIDByDeviceNumber" }
            );

            // This is a literal path to LHMApi.GetPDFReportPushConfirm, with no route values.
            config.Routes.MapHttpRoute(
                name: "LHMApi_GetPDFReportPushConfirm",
                routeTemplate: "api/LHMApi/GetPDFReportPushConfirm",
                defaults: new { controller = "LHMApi", action = "GetPDFReportPushConfirm" }
            );
            #region 报告模板设置接口
            // '/api/ReportTemplate/GetConfigParams/main' binds configName = "main". The bare path
            // does not match.
            config.Routes.MapHttpRoute(
                  name: "ReportTemplateApi_GetConfigParams",
                  routeTemplate: "api/ReportTemplate/GetConfigParams/{configName}",
                  defaults: new { controller = "ReportTemplateApi", action = "GetConfigParams" }
            );
            // This is a literal path to UpdateReportTemplateConfig, with no route values.
            config.Routes.MapHttpRoute(
                  name: "ReportTemplateApi_UpdateReportTemplateConfig",
                  routeTemplate: "api/ReportTemplate/UpdateReportTemplateConfig",
                  defaults: new { controller = "ReportTemplateApi", action = "UpdateReportTemplateConfig" }
            );
           
            // This is a literal path to ReportTemplateApi.GetAll.
            config.Routes.MapHttpRoute(
                  name: "ReportTemplateApi_GetAll",
                  routeTemplate: "api/ReportTemplate/GetAll",
                  defaults: new { controller = "ReportTemplateApi", action = "GetAll" }
            );
            // AddOrUpdate and Update are different literals, each mapped to its own
            // ReportTemplateApi action.
            config.Routes.MapHttpRoute(
                  name: "ReportTemplateApi_AddOrUpdate",
                  routeTemplate: "api/ReportTemplate/AddOrUpdate",
                  defaults: new { controller = "ReportTemplateApi", action = "AddOrUpdate" }
            );
            // This is a literal path to ReportTemplateApi.Update; the template being updated is
            // not in the route.
            config.Routes.MapHttpRoute(
                  name: "ReportTemplateApi_Update",
                  routeTemplate: "api/ReportTemplate/Update",
                  defaults: new { controller = "ReportTemplateApi", action = "Update" }
             );
            // {id} is required for Delete. '/api/ReportTemplate/Delete/2' binds id = "2".
            config.Routes.MapHttpRoute(
                  name: "ReportTemplateApi_Delete",
                  routeTemplate: "api/ReportTemplate/Delete/{id}",
                  defaults: new { controller = "ReportTemplateApi", action = "Delete" }
             );
            // The id names the template the upload belongs to. The file itself is not a route
            // value.
            config.Routes.MapHttpRoute(
                  name: "ReportTemplateApi_UploadFile",
                  routeTemplate: "api/ReportTemplate/UploadFile/{id}",
                  defaults: new { controller = "ReportTemplateApi", action = "UploadFile" }
             );
           
            // The file name is one segment, so names containing '/' cannot reach DownloadFile
            // through this route.
            config.Routes.MapHttpRoute(
                  name: "ReportTemplateApi_DownloadFile",
                  routeTemplate: "api/ReportTemplate/DownloadFile/{fileName}",
                  defaults: new { controller = "ReportTemplateApi", action = "DownloadFile" }
             );
            #endregion
            // Removing the default JSON, XML and form-url-encoded formatters first means the
            // formatter added below is the only one. Without this Clear, the built-in JSON
            // formatter would come earlier in the list and be chosen ahead of the custom one.
            config.Formatters.Clear();
            // RoundtripKind keeps each DateTime's Kind: UTC values are written with a trailing Z,
            // local values with their offset, and unspecified values with no zone. IsoDateFormat
            // writes ISO 8601 text. DateParseHandling.DateTime reads date-like strings as DateTime
            // rather than DateTimeOffset. TypeNameHandling.None neither writes nor honours $type
            // properties.
            JsonSerializerSettings jsonserializersetting = new JsonSerializerSettings()
            {
                DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateParseHandling = DateParseHandling.DateTime,
                TypeNameHandling = TypeNameHandling.None
            };

            // With only this formatter registered, responses are written as JSON even when a
            // client asks for XML. Request bodies in other media types have no formatter able to
            // read them.
            config.Formatters.Add(new JsonMediaTypeFormatter { SerializerSettings = jsonserializersetting });
        }

    }
}
