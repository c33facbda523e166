/*
 * Holds a fixed, read-only catalog of descriptive guides for assistant products, keyed by
 * identifiers CAT-01 to CAT-22, each paired with a record of the official source it was checked
 * against. Static initialization builds every catalog entry through a private factory, which
 * stamps each one with the same retrieval date and a RESEARCH_ONLY status, and then freezes the
 * entries into an ordinal-keyed lookup. Callers read the catalog through All or resolve one
 * identifier through For. For falls back to a shared Unknown guide instead of returning null, so
 * its result never needs a null check.
 */
using System.Collections.Frozen;

namespace PelteRex.App.Updates;

/// <summary>
/// Immutable record with value equality. The nine text fields are display copy used as-is. Evidence
/// keeps the record of where the text was checked apart from the text itself. The primary
/// constructor is public, so code outside the static members below can still build its own
/// instances.
/// </summary>
public sealed record AgentGuide(string Id, string OriginalName, string Manufacturer, string Category,
    string ShortDescription, string WhatItDoes, string BestFor, string WhyChoose, string BeforeYouStart,
    AgentGuideEvidence Evidence)
{
    /// <summary>
    /// Shortens the catalog rows by taking the evidence URL and caveat as plain strings and
    /// building the AgentGuideEvidence here. Every entry built through it therefore shares the same
    /// retrieval date and the status RESEARCH_ONLY. Changing either value here changes it for all
    /// twenty-two entries at once. An entry that needs a different status or date would have to
    /// call the constructor directly.
    /// </summary>
    private static AgentGuide G(string id, string name, string maker, string category, string shortText,
        string does, string best, string why, string before, string url, string caveat)
        => new(id, name, maker, category, shortText, does, best, why, before,
            new AgentGuideEvidence(url, new DateOnly(2026, 10, 7), "RESEARCH_ONLY", caveat));

    /// <summary>
    /// Fallback that For returns for null or unrecognised identifiers. It uses
    /// AgentGuideEvidence.None instead of a research record, so its Status reads UNKNOWN and its
    /// OfficialUrl is empty; code that renders a link should check for that first. Static fields
    /// initialize in declaration order and this one comes before ById, but it never reads ById, so
    /// moving either declaration does not change the result.
    /// </summary>
    public static readonly AgentGuide Unknown = new("UNKNOWN", "未知 Agent", "未确认", "待确认",
        "暂无已确认的产品说明", "先核对产品身份和官方入口，再决定是否继续。",
        "需要先确认名称、入口和使用方式的人", "避免把相近产品、接口或运行工具误认成同一个产品。",
        "先确认官方账号、地区和客户端要求；不要粘贴密码或密钥。", AgentGuideEvidence.None);

    /// <summary>
    /// Each row passes its identifier twice: once as the dictionary key and once as the record's
    /// Id. Nothing compares the two, so an edit must keep both in step, or For will return a guide
    /// whose Id differs from the one requested. The initializer uses indexer assignment, so a
    /// repeated key silently replaces the earlier row instead of throwing. The mutable dictionary
    /// only serves as a builder for ToFrozenDictionary. Both use ordinal comparison, so keys are
    /// case-sensitive and culture-independent.
    /// </summary>
    private static readonly System.Collections.Frozen.FrozenDictionary<string, AgentGuide> ById =
        new Dictionary<string, AgentGuide>(StringComparer.Ordinal)
        {
            ["CAT-01"] = G("CAT-01", "Meta AI", "Meta", "对话、语音与图片",
                "能聊天、语音交流，也能处理图片想法。",
                "可以问日常问题、进行语音对话，并尝试理解、生成或修改图片；例如把旅行照片改成明信片风格。",
                "已经在用 WhatsApp、Instagram、Facebook 或 Messenger，并想顺手问问题的人。",
                "如果你的交流本来就在 Meta 产品里，它更容易接上原有的社交和语音场景。",
                "先确认自己的地区、Meta 账号和网页或 App 入口；不要把能用网页误认为有 Windows 安装包。",
                "https://about.fb.com/news/2025/04/introducing-meta-ai-app-new-way-access-ai-assistant/",
                "官方产品说明已核对；地区、账号和 Windows 安装器仍须单独确认。"),
            ["CAT-02"] = G("CAT-02", "ChatGPT", "OpenAI", "中文办公与通用对话",
                "适合问答、写作、学习和整理材料。",
                "可以把会议要点改成邮件、解释概念、列学习计划，或根据材料做摘要；输出仍要自己核对。",
                "想用一个入口处理学习、写作、资料整理和日常问答的人。",
                "任务范围较宽，同一段对话里可以从澄清问题继续到成稿，不必频繁换工具。",
                "先确认官方账号、所在地区和 ChatGPT 入口；ChatGPT、Codex 和 API 是不同使用路径。",
                "https://chatgpt.com/download/",
                "官方下载页已核对；已有记录明确未冻结同版本安装包，也不含 Codex 配置。"),
            ["CAT-03"] = G("CAT-03", "豆包", "字节跳动", "中文办公与对话",
                "面向中文问答、写作和内容灵感。",
                "可以把口语想法整理成通知、总结一段材料、改写标题，或陪你逐步打磨一段中文文案。",
                "主要用中文、希望快速完成表达和内容初稿的人。",
                "中文描述目标就能开始，适合先出一个可改的版本，再按语气、对象和长度调整。",
                "先确认豆包官方账号及网页或 App；消费端豆包不要和火山方舟开发平台混用。",
                "https://www.doubao.com/download/desktop",
                "当前网页核验未取到页面内容；保留既有官方下载页记录，不据此宣称安装成功或 Alpha 可用。"),
            ["CAT-04"] = G("CAT-04", "DeepSeek", "深度求索", "中文问答与问题分析",
                "适合中文问答、解释和分步骤梳理问题。",
                "可以把一个大问题拆成小步骤、解释术语、整理比较表，或先写草稿再逐段修改；重要事实要复核。",
                "需要用中文学习、分析问题和整理思路的人。",
                "适合把背景、目标和限制写清楚，让它先给出结构，再一起检查每一步。",
                "先确认官方网页或 App；消费端产品、API 和开发工具不是同一个入口。",
                "https://www.deepseek.com/zh/download/",
                "官方中文下载页已核对；具体 Windows 资产仍以已有来源记录为准。"),
            ["CAT-05"] = G("CAT-05", "通义千问", "阿里巴巴", "中文办公与对话",
                "适合中文问答、写作和办公整理。",
                "可以把资料归纳成表格、起草工作通知、解释业务概念，或把零散笔记整理成清单。",
                "需要中文学习、办公和材料整理支持的人。",
                "如果材料本来就是中文办公内容，它适合先按目标读者整理，再继续改格式和语气。",
                "先确认千问消费端网页或 PC 入口；不要把 Qwen 模型平台、开发接口当成同一个消费产品。",
                "https://www.qianwen.com/download",
                "已有记录确认官方 PC 页；本轮网页未取到可读内容，未增加下载或 Alpha 结论。"),
            ["CAT-06"] = G("CAT-06", "Midjourney", "Midjourney", "图像创作",
                "用文字描述探索风格化图片和构图。",
                "可以从一句描述生成多种画面方向，再比较构图、光线和风格；例如先做书封草图，再选一版交给设计师修改。",
                "需要快速找视觉方向、海报草图或角色灵感的人。",
                "它的价值在于高频试错和比较方案，而不是替代最终设计、版权审查或排版。",
                "先确认官方账号、网页或 Discord 入口和社区规则；不要把网页入口写成 Windows 安装器。",
                "https://www.midjourney.com/",
                "官方网页已打开；独立 Windows 安装器未由既有记录确认。"),
            ["CAT-07"] = G("CAT-07", "Claude", "Anthropic", "中文办公与长文分析",
                "适合阅读材料、解释问题和协作写作。",
                "可以阅读一段制度或长文，先提炼要点，再改成面向新手的说明；也能逐轮比较不同写法。",
                "需要清晰解释、长文本整理和反复修改的人。",
                "适合先给背景和判断标准，再要求它按标题、表格或例子输出，便于人工检查。",
                "先确认官方账号、地区和网页或桌面入口；Claude 与 Claude Code 是不同的使用路径。",
                "https://claude.com/download",
                "官方下载页已核对；Windows 安装包仍未做实际下载验证。"),
            ["CAT-08"] = G("CAT-08", "Grok", "xAI", "对话与内容探索",
                "用于问答、写作和连续追问。",
                "可以解释一个概念、比较几种说法、生成短文或继续追问一个话题；涉及事实时要看原始来源。",
                "想在 xAI 或 X 相关入口里快速探索问题的人。",
                "连续追问和快速比较方便，适合先找方向，不适合把未经核对的回答直接当结论。",
                "先确认官方网页、App 或 X 内入口以及所在地区；API 和消费端不是同一个产品。",
                "https://grok.com/",
                "官方消费入口已由既有来源记录确认；本轮不宣称独立 Windows 安装器。"),
            ["CAT-09"] = G("CAT-09", "即梦", "字节跳动", "图像与视频创作",
                "面向中文创作者的图片、视频和视觉灵感工具。",
                "可以从文字或参考内容开始做画面、镜头和短视频方向；例如先做一条产品宣传片的分镜草稿。",
                "想用中文低成本尝试画面、镜头和短内容的人。",
                "从一句创意开始就能连续试多种视觉方案，适合先筛方向，再进入正式制作。",
                "先确认官方网页、账号和地区入口；生成结果要检查人物、文字、版权和商用限制。",
                "https://jimeng.jianying.com/ai-tool/home",
                "官方页面已核对；页面显示对话、画布和 Agent 模式，但不等于 Windows 下载或 Alpha 已通过。"),
            ["CAT-10"] = G("CAT-10", "扣子", "字节跳动", "中文办公与任务助手",
                "可用于中文写作、PPT、表格、设计和内容整理。",
                "可以把主题整理成 PPT 提纲、把数据转成表格说明、生成播客或图片草稿；先给清楚的受众和交付格式。",
                "希望把一项内容工作从想法推进到初稿的人。",
                "它把多种办公和创作任务放在一个中文入口里，适合做第一版，不代表成品无需检查。",
                "先确认官方账号、地区和网页或客户端入口；不要把消费端任务助手与开发接口混同。",
                "https://www.coze.cn/download",
                "官方下载页已打开；未冻结真实安装包，也未把下载页当成 Alpha 证明。"),
            ["CAT-11"] = G("CAT-11", "Stability", "Stability AI", "图像、音频与开发工具",
                "更偏创作平台、模型和开发使用，不是普通聊天助手。",
                "可用于图像、视频或音频创作，并提供自托管、应用和接口等路径；具体能力取决于产品、许可和使用方式。",
                "做视觉或音频创作、需要开发接口或希望自建处理环境的用户。",
                "如果你在意创作流程的控制权或要接入自己的工具，选择它比普通聊天产品更对路。",
                "先分清应用、接口、自托管和许可；先看当前官方产品页，不要把旧的 Stable Assistant 名称当成现行 Windows 产品。",
                "https://stability.ai/",
                "官方主页已核对；既有记录注明旧消费入口有缺口，本条不承诺独立下载或 Alpha。"),
            ["CAT-12"] = G("CAT-12", "Gemini", "Google", "对话、资料与多模态",
                "可用于问答、写作、图片理解和资料整理。",
                "可以解释图片、改写邮件、总结材料或围绕一个问题继续追问；是否能用取决于账号、地区和入口。",
                "已使用 Google 账号和 Google 工作流、希望把问答接到日常资料处理的人。",
                "如果你的资料和日常工作已经在 Google 生态里，衔接会更自然；不必为普通问答另学一套工具。",
                "先确认 Google 账号、地区和 Gemini 网页入口；本地 Windows 应用、可用功能和开发接口要分别核对。",
                "https://gemini.google.com/",
                "官方网页入口已打开；已有记录未证实 Windows 下载源和中国大陆免 VPN 可用性。"),
            ["CAT-13"] = G("CAT-13", "workbuddy", "workbuddy", "开发与电脑任务助手",
                "更偏代码、电脑任务和工作流程辅助。",
                "可协助理解代码、整理开发任务或按产品允许的范围处理电脑工作；不要把它当成普通中文聊天 App。",
                "需要开发辅助、电脑任务自动化或希望把重复工作流程化的人。",
                "如果目标是少做重复操作、让工具按步骤推进工作，它比只会聊天的工具更贴近任务执行。",
                "先确认官方产品、账号、地区和 Windows 入口；涉及文件、网页或账号操作时只授权必要范围。",
                "https://www.workbuddy.cn/",
                "既有记录确认官方国内入口；本轮页面未取到内容，功能和下载状态按 EXISTING_RECORD_ONLY 处理。"),
            ["CAT-14"] = G("CAT-14", "可灵", "快手", "图像与视频创作",
                "用于探索图片、动态和视频表达。",
                "可以把文字或参考图变成镜头和视频方向；例如做一段商品展示的运动镜头草稿，再人工挑选和剪辑。",
                "想快速试短视频创意、镜头和视觉风格的人。",
                "适合把昂贵的拍摄试错提前到草稿阶段，但不替代脚本、拍摄、剪辑和版权检查。",
                "先确认中国版或国际版官方入口、账号和地区规则；不要把网页能力当成 Windows 安装包。",
                "https://kling.ai/quickstart/downloads",
                "官方下载说明页已核对；具体包版本、签名和哈希未冻结。"),
            ["CAT-15"] = G("CAT-15", "Sora", "OpenAI", "视频创作",
                "原目录中的视频创作工具，但当前应先看停用说明。",
                "历史定位是把文字想法变成视频草稿；现在不能据此安排下载或使用，应先查看官方生命周期页面。",
                "只适合做产品目录识别或回看历史能力，不适合作为新手当前选用建议。",
                "保留它是为了让目录名称和历史记录可追溯，不是推荐继续使用。",
                "先确认官方停用页面；不要创建下载任务，也不要把相关 API、旧教程或截图当成现行入口。",
                "https://sora.chatgpt.com/sunset",
                "官方生命周期页面已打开；既有记录为 DISCONTINUED，本条不宣称当前可用。"),
            ["CAT-16"] = G("CAT-16", "Adobe Firefly", "Adobe", "图像与设计创作",
                "面向设计工作流的图像生成、编辑和扩展。",
                "可以生成视觉草稿、移除或补画画面、扩展构图，并继续放回 Adobe 的设计流程里处理。",
                "已经使用 Photoshop、Illustrator 等 Adobe 工具，或需要快速找设计方向的人。",
                "如果后续还要在 Adobe 工具里精修，衔接比单独导出一张图片更顺手。",
                "先确认 Firefly 网页、账号、地区和套餐；生成内容仍要检查文字、人物、版权和商用条件。",
                "https://firefly.adobe.com/",
                "官方 Firefly 页面已核对；消费端和 Services API 分开，未宣称 Windows 或 Alpha 已通过。"),
            ["CAT-17"] = G("CAT-17", "Kimi", "月之暗面", "中文资料与电脑任务",
                "适合中文资料、文件和任务整理。",
                "可以读材料、做研究摘要、生成 PPT 或文档，并在 Kimi Work 中经授权读取和生成本地文件；例如把一组访谈整理成报告提纲。",
                "需要处理长材料、中文资料或电脑文件的人。",
                "既能聊天又能按任务处理资料；如果你需要桌面端读写指定文件夹，它比只在网页里问答更合适。",
                "先确认账号和官方 Windows 下载入口；挂载文件夹前只选必要目录，Kimi Chat、Kimi Work、Kimi Code 要分清。",
                "https://www.kimi.com/products/download",
                "官方下载页已核对并明确列出 Windows、Kimi Work 与 Kimi Code；具体账号权限仍须实际验收。"),
            ["CAT-18"] = G("CAT-18", "文心一言", "百度", "中文办公与对话",
                "面向中文问答、写作和资料整理。",
                "可以解释概念、总结材料、起草通知和调整表达；先把受众、用途和长度写清楚，结果更容易检查。",
                "希望在百度消费端入口中完成中文学习、写作和整理的人。",
                "适合中文场景的日常表达和改写；需要开发能力时应另看千帆等开发平台。",
                "先确认文心当前官方入口、账号和地区；不要把消费端名称、旧页面和开发平台混为一谈。",
                "https://wenxin.baidu.com/",
                "既有记录确认现行官方入口；本轮旧入口发生跳转且页面不可读，不增加当前下载结论。"),
            ["CAT-19"] = G("CAT-19", "Ollama", "Ollama", "本地模型与开发工具",
                "在自己的电脑上运行和管理本地模型。",
                "可以在 Windows 上安装运行工具，再选择模型在本机处理；速度、内存占用和效果取决于电脑与模型。",
                "希望少依赖外部服务、愿意自己准备硬件和模型的人。",
                "数据和运行环境更容易按自己的要求控制，适合学习本地模型或做受控实验。",
                "先确认 Windows 安装方式、磁盘空间、内存/GPU、模型许可和数据边界；它不是聊天产品本身，也不自动代表 Alpha 支持。",
                "https://ollama.com/download",
                "官方页面已核对并明确列出 Windows；模型许可、硬件和 PelteRex Alpha 仍须分别验收。"),
            ["CAT-20"] = G("CAT-20", "OpenClaw", "OpenClaw 社区", "开发与任务自动化工具",
                "面向技术用户的开源助手和任务自动化工具。",
                "可以连接模型、工具和任务步骤，按配置推进工作流；它需要安装、配置和权限管理，不是开箱即用的中文聊天 App。",
                "愿意看文档、配置运行环境，并希望把重复电脑任务串起来的开发者或进阶用户。",
                "如果你想研究任务自动化和工具协作，它比普通问答产品更可控；如果只想问问题，优先选中文对话助手。",
                "先确认官方安装文档、运行环境、模型提供方和每项工具权限；不要把它描述成 PelteRex 自建中转服务。",
                "https://docs.openclaw.ai/install",
                "官方安装文档已核对；安装、模型提供方和权限仍未在本条目中实际验收。"),
            ["CAT-21"] = G("CAT-21", "元宝", "腾讯", "中文办公与对话",
                "适合中文问答、写作和日常内容处理。",
                "可以回答问题、整理资料、生成文字和完善表达；例如把一段会议记录改成待办清单。",
                "希望直接在腾讯消费产品入口里用中文助手的人。",
                "入口和中文日常任务贴近，适合从一个具体问题开始，不必先学习开发概念。",
                "先确认腾讯元宝官方账号、网页或客户端和地区；不要把消费端元宝与腾讯云混元开发平台混同。",
                "https://yuanbao.tencent.com/download",
                "官方下载页已核对；已有记录未完成安装验收，商店和网页不等于 Alpha 兼容。"),
            ["CAT-22"] = G("CAT-22", "智谱清言", "智谱", "中文办公与对话",
                "适合中文问答、写作和资料整理。",
                "可以解释概念、总结材料、生成初稿并调整语气；例如给定读者和字数，把技术说明改成新手通知。",
                "需要中文学习、写作和日常资料整理支持的人。",
                "中文目标、受众和语气说清楚后，适合连续改稿；开发需求则应转到 BigModel 等开发路径。",
                "先确认智谱清言官方网页和账号；不要把消费端入口、BigModel 平台或非官方商店包混为一谈。",
                "https://chatglm.cn/application/introduction",
                "既有记录确认官方产品页；本轮页面未取到可读内容，不宣称 Windows 下载或 Alpha 支持。"),
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Unknown is not among these values, so the collection holds exactly the twenty-two catalog
    /// entries. The enumeration order is whatever the frozen dictionary produces, and nothing here
    /// sorts by CAT number. Callers that show the list in catalog order should sort by Id
    /// themselves.
    /// </summary>
    public static IReadOnlyCollection<AgentGuide> All => ById.Values;
    /// <summary>
    /// Resolves an identifier by exact ordinal match. For("CAT-07") returns that row, while
    /// For("cat-07"), For(" CAT-07"), For("CAT-99") and For(null) all return Unknown. The null test
    /// runs first because dictionary lookups reject a null key. The result is never null, and
    /// repeated calls for the same identifier return the same shared instance.
    /// </summary>
    public static AgentGuide For(string? id) => id is not null && ById.TryGetValue(id, out var guide) ? guide : Unknown;
}

/// <summary>
/// Records where and how a guide's wording was checked: the official page, the day it was
/// retrieved, a status label, and a caveat limiting what the guide may claim. Status is a free-form
/// string, so comparisons against values such as RESEARCH_ONLY or UNKNOWN are exact-text matches,
/// and a typo would go unnoticed.
/// </summary>
public sealed record AgentGuideEvidence(string OfficialUrl, DateOnly RetrievedOn, string Status, string Caveat)
{
    /// <summary>
    /// Placeholder evidence for Unknown: an empty URL, DateOnly's default value in place of a
    /// retrieval date, and status UNKNOWN. It is a get-only auto-property initialized once, so
    /// every guide that uses it shares one instance. To detect it, test Status or the empty URL
    /// rather than the date.
    /// </summary>
    public static AgentGuideEvidence None { get; } = new("", default, "UNKNOWN", "没有可用的官方来源记录。");
}
