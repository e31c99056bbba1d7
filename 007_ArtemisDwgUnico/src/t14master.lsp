; t14master.lsp - monta o DWG unico (accoreconsole aberto na primeira prancha preparada, p001.dwg).
; (t14:inicio folha)         a primeira folha da primeira prancha
; (t14:add arquivo folhas overrides)
;                            traz o model da prancha preparada (ja deslocado por t14prep) e as suas
;                            folhas; overrides: (list chave tipo valor), tipo T (cor RGB "r,g,b"),
;                            C (cor indice), L (tipo de linha) ou LW (espessura em mm), aplicados
;                            nos viewports das folhas dessa prancha
; (t14:fim unico)            grava o DWG unico na versao *t14ver* (*t14audit* T: AUDIT antes)
; Responde em linhas T14|... que JuncaoAccore le do stdout.

(defun t14:msg (s) (princ (strcat "\nT14|" s)) (princ))

(defun *error* (m) (t14:msg (strcat "ERRO " m)) (princ))

(defun t14:inicio (folha)
  (setvar "CMDECHO" 0)
  (setq *t14folhas* (list folha))
  (princ))

(defun t14:override (o)
  (cond
    ((= (cadr o) "T") (command "_.VPLAYER" "_Color" "_Truecolor" (caddr o) (car o) "_All" ""))
    ((= (cadr o) "C") (command "_.VPLAYER" "_Color" (caddr o) (car o) "_All" ""))
    ((= (cadr o) "L") (command "_.VPLAYER" "_Ltype" (caddr o) (car o) "_All" ""))
    ((= (cadr o) "LW") (command "_.VPLAYER" "_LWeight" (caddr o) (car o) "_All" ""))))

(defun t14:add (arquivo folhas overrides)
  (setvar "CTAB" "Model")
  (command "_.-INSERT" (strcat "*" arquivo) "0,0,0" "1" "0")
  (foreach f folhas
    (command "_.-LAYOUT" "_Template" arquivo f)
    (if (member f (layoutlist))
      (progn
        (setvar "CTAB" f)
        (foreach o overrides (t14:override o))
        (setq *t14folhas* (append *t14folhas* (list f))))
      (t14:msg (strcat "AVISO folha " f " de " arquivo " nao entrou"))))
  (princ))

(defun t14:fim (unico)
  (if (member (car *t14folhas*) (layoutlist)) (setvar "CTAB" (car *t14folhas*)))
  (if *t14audit* (command "_.AUDIT" "_Y"))
  (command "_.SAVEAS" *t14ver* unico)
  (t14:msg (strcat "FIM layouts " (itoa (length *t14folhas*)) " salvo=" (if (findfile unico) "SIM" "NAO")))
  (princ))
